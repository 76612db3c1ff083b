using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest.Assert;

namespace Zalteno.Core.Debug;

/// <summary>
/// In-engine self-test runner for invariants that can only be checked
/// inside the engine. Launch:
///
/// <c>$GODOT --headless --path . --selftest</c>             run every suite
/// <c>$GODOT --headless --path . --selftest=worldgen</c>    run one suite
///
/// <para>Exit code 0 = pass. Drop new suites in <c>Core/Debug/Tests/</c>
/// and add a line to <see cref="Suites"/>.</para>
///
/// <para>Deliberately not NUnit/xUnit. This file owns the runner and the
/// assertion helpers; the suites own their invariants.</para>
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Suites in run order: cheap suites first, the physics suites that
    /// step the engine near the end.
    /// </summary>
    private static readonly (string Name, Action<Suite> Register)[] Suites =
    {
        ("worldgen",      Tests.WorldGenTests.Register),
        // Continent composition is the root substrate of the planet. It
        // runs before erosion and civil so a regression points at the layer
        // that introduced it.
        ("continents",    Tests.ContinentLayoutTests.Register),
        // Continent-level field structure: the region-scale preview must not
        // read as noise or independent dimples across the oversized plate.
        ("continentfield", Tests.ContinentFieldTests.Register),
        // Continent breach corridors & through-mountain range bias — the old
        // margin-hole passes are reconnected at the root, and the range axis
        // skews the highland run across the continent.
        ("rootpassages",  Tests.RootPassageTests.Register),
        // Archetype onset/depth shaping alone reads as one altitude per
        // region (level plateaus) — the local fit must ruffle margins,
        // cut canyons/ravines, and give each depth its own procedural
        // bottom so basins still read as basins.
        ("archetypefit",  Tests.ArchetypeFitTests.Register),
        ("erosion",       Tests.ErosionTests.Register),
        ("civil",         Zalteno.Core.Debug.Tests.CivilTests.Register),
        ("data",          Tests.DataTests.Register),
        // melee.json's tips/turnOut/stance numbers permute the melee weapon
        // sockets — hand-authored until the client reloads definitions offline.
        ("meleeitems",    Tests.MeleeItemTests.Register),
        // Passenger slots declare a seated size; a bigger rigid body cannot live
        // in one — declare SizedOut()/Hulk() to turn it out.
        ("vehiclesize",   Tests.VehicleSizeTests.Register),
        // Mount lianes ride along: peg reset, pose drift/restore, socket parity.
        ("vehiclemounts", Tests.VehicleMountTests.Register),
        // firearms.json's key/grip/reach numbers drive the remote firearm's
        // four bones, and weapons.json's sight lift clamp is the thing that
        // stops one generic lift from clipping long guns into the shoulder.
        ("firearmitems",  Tests.FirearmItemTests.Register),
        // Harvest-to-inventory end-to-end: yields resolve through the shared
        // scheme, the harvester bank fills, and collected nuts arrive in the
        // collector's storage bank.
        ("gathering",     Tests.GatheringTests.Register),
        // Graded damage: health thresholds map to ordered DamageLevels, slot
        // entries carry active_at, and the render rule honours level gates.
        ("breakage",      Tests.BreakageTests.Register),
        // Close to the waterline no leg stride is large enough to carry you
        // onto dry land.
        ("swim",          Tests.SwimTests.Register),
        // Generated nut clusters follow terrain, slope, and gather reach.
        ("deposits",      Tests.DepositTests.Register),
        // Weighted-loot rolling determinism plus Loot resource defaults/format.
        ("loot",          Tests.LootTests.Register),
        // Berry recipe IR -> resolved recipe -> open bag behavior.
        ("berries",       Tests.BerryTests.Register),
        // Worn gauge -> accuracy scatter + FP cost, and the passive decay that
        // walks it out of full condition with no shooting involved.
        ("wear",          Tests.WearTests.Register),
        // Attachment slots/modules/morph/burden, + the packing hook the 3D gun
        // mesh waits on.
        ("modules",       Tests.ModuleTests.Register),
        // The held-weapon pose underneath modules: the eye-sight value picture
        // that IS the sight line, and the pose-distance law that proves an
        // iron-sight picture genuinely cannot be handed to a scope's hand.
        ("aimpicture",    Tests.AimPictureTests.Register),
        // The big bar's colour key. The body lies about which thresholds the
        // PLAYER has hit — RimWorld draws its stat hit-marks the same way.
        ("menace",        Tests.MenaceTests.Register),
        ("hitzones",      Tests.HitZoneTests.Register),
        // Each morphology boxes a real undamaged rest stance; the footprint's
        // posts are the "a fat body is shorter and heavier" wiring.
        ("animalrig",     Tests.AnimalRigTests.Register),
        // The acceptance numbers behind the prey rework: tameness is a smooth
        // done-in-submission pacifier that regrazes and recovers; prey is a
        // world Skill's loot column, persisted.
        ("mobs",          Tests.AnimalMobTests.Register),
        // No drawn animal may breathe inside a colonist: the friendly lean
        // clears the two quoted half-widths.
        ("crowd",         Tests.CrowdTests.Register),
        // The cylinders the rig toggles must fit the prop that draws the same
        // reach and the proportions the bodies are actually built from.
        ("hitboxes",      Tests.HitBoxTests.Register),
        // Sarsen trilithons snap to the biome's surface, and pruning keeps
        // them where a loremaster can find them.
        ("monoliths",     Tests.MonolithTests.Register),
        // Camps are findable and store-backed; the single-camp relic is
        // pruned on both load paths so worlds migrate cleanly.
        ("camps",         Tests.CampTests.Register),
        // Runway bearing, ground following, pad clearance, and street horizons.
        ("airfields",     Tests.AirfieldTests.Register),
        // The ambient Journal: playtime summary, event log round-trip, and a
        // backward-compatible load path. transcript_build is a static seam so
        // this runs without a live Journal node.
        ("journal",       Tests.JournalTests.Register),
        // The wildlife-encounter dungeons declared in roots.json: generation,
        // pacts folded into every room's key, atlas round-trip, validation.
        ("roots",         Tests.RootTests.Register),
        // The bespoke community trades: one progression step per skill,
        // each granting its own vocabulary buff over a shared efficiency
        // layer, all requiring the armour that teaches the controls.
        ("deepcontracts", Tests.DeepContractTests.Register),
        ("hudicons",      Tests.HudIconTests.Register),
        // Deficit drain kinds on the shared vitals line: the one-way drainer
        // (critical threshold + last-resort floor) that outputs drain into
        // and that regrows again once its inputs are met.
        ("vitals",        Tests.VitalsTests.Register),
        // The binary save's cross-kind round-trip, exercised through the
        // exact WriteBuffer the client sends — not a fixture of what the
        // daemon happens to emit today.
        ("save",          Tests.SaveTests.Register),
        // Contract parity with the daemon's dns::verify_server and the
        // binary's ALT_PATTERNS: exercised lists re-encoded through the Godot
        // decoder, and the live-name fast-fail decision.
        ("net",           Tests.NetTests.Register),
        // Siege declarations: the target discriminator yielding ONE audience
        // code per scope, range-gated attendance, and closed-verb resolution.
        ("siege",         Tests.SiegeTests.Register),
        // Store-backed structures model the big close-combat murder hole, and
        // their atlas member survives the same disk round trip a save uses.
        ("structure",     Tests.StructureTests.Register),
        // The shared cover is a contract: every visual consumer draws the
        // environment's authored clouds through one builder, in catalogue
        // order. The consumers' own tests prove they ARE one cover.
        ("clouds",        Tests.CloudTests.Register),
        // The 3D audio bus layout: pool sizes, the explicit music key the
        // settings sliders persist, and strict slider coercion (0.35 must be
        // 35%, not mute-by-truncation).
        ("audio",         Tests.AudioTests.Register),
        // The menu backdrops: every survey day the menus ever draw, a seat
        // cycling in day order, and equipment borrowed from the things that
        // already exist instead of being built twice.
        ("menu",          Tests.MenuBackdropTests.Register),
        ("settings",      Tests.SettingsTests.Register),
        // Input bindings: action resolution, default-blocked keys, and the
        // slim run set the headless runner now uses.
        ("input",         Tests.InputBindingTests.Register),
        // Gamepad menu cursor: stick direction → discrete step, and the
        // ui_* action builder shared by the Settings control catalogue.
        ("menupad",       Tests.MenuPadTests.Register),
        // Ten flavour banks at 1475-1525 on every room of every rig, the
        // fireworks following its word, and the music floor under the talk.
        ("credits",       Tests.CreditsTests.Register),
        // The moted shafts: tuple kinds kept apart, the bounce falling under
        // the ground, mids clear of a wall's far face, emission floored for
        // the eyepiece, and the lights culled behind it.
        ("shafts",        Tests.LightShaftTests.Register),
        ("dandelion",     Tests.DandelionTests.Register),
        ("needles",       Tests.NeedleLitterTests.Register),
        ("flowerseasons", Tests.FlowerSeasonTests.Register),
        ("birdsettle",    Tests.BirdSettleTests.Register),
        ("reedshallows",  Tests.ReedShallowsTests.Register),
        ("shore",         Tests.ShorePlantTests.Register),
        ("swash",         Tests.ShoreSwashTests.Register),
        ("deadwood",      Tests.DeadwoodTests.Register),
        ("mosspatch",     Tests.MossPatchTests.Register),
        ("testworld",     Tests.TestWorldTests.Register),
        // The Potemkin showroom stage carries the shipped item worlds, so the
        // contract that makes a display clone mean one exact empty slot set
        // lives here rather than only in an expensive use-menu probe.
        ("showroomlayout",Tests.ShowroomLayoutTests.Register),
        ("showroomshelf", Tests.ShowroomShelfBodyTests.Register),
        ("vitalicon",     Tests.VitalMeterIconTests.Register),
        ("maparrow",      Tests.MapArrowTests.Register),
        ("distancetext",  Tests.DistanceTextTests.Register),
        // The sudden-journal Town tile: browser storage fails closed, pins
        // id-dedupe, and the old name list migrates to id keys.
        ("favourites",    Tests.FavouriteServersTests.Register),
        // Sweet-tooth foods: fixed-point candy bonuses, sated relief, and the
        // counter_sweet bill-of-fare challenge.
        ("treat",         Tests.TreatTests.Register),
        ("mapforest",     Tests.MapForestTests.Register),
        ("mapgrid",       Tests.MapGridTests.Register),
        ("rockmoss",      Tests.RockMossTests.Register),
        ("deadclear",     Tests.DeadwoodClearingTests.Register),
        ("rustle",        Tests.RustleTests.Register),
        ("water",         Tests.WaterClarityTests.Register),
        ("nightsky",      Tests.NightSkyTests.Register),
        ("birdsound",     Tests.BirdSoundTests.Register),
        ("itemskin",      Tests.ItemSkinTests.Register),
        ("leafsplash",    Tests.LeafSplashTests.Register),
        ("thundersound",  Tests.ThunderSoundTests.Register),
        ("fastmovers",    Tests.FastMoverTests.Register),
        ("dropstream",    Tests.DropStreamingTests.Register),
        ("swell",         Tests.OceanSwellTests.Register),
        ("hullslam",      Tests.HullSlamTests.Register),
        ("trip",          Tests.TripTests.Register),
        ("falldamage",    Tests.FallDamageTests.Register),
        ("footturn",      Tests.FootTurnTests.Register),
        ("headaim",       Tests.HeadAimTests.Register),
        ("auth",          Tests.AuthTests.Register),
        ("seattwist",     Tests.SeatTwistTests.Register),
        ("seathands",     Tests.SeatHandsTests.Register),
        ("turnclip",      Tests.TurnClipTests.Register),
        ("inertia",       Tests.InertialBlendTests.Register),
        ("clothing",      Tests.ClothingTests.Register),
        ("watch",         Tests.WatchTests.Register),
        ("gps",           Tests.GpsRouteTests.Register),
        ("eyes",          Tests.EyeTests.Register),
        // material.json stays the face recipe; body.json owns the home body
        // separately so a head recolour no longer walks it.
        ("skin",          Tests.SkinTests.Register),
        // Hair and the head are fused: findings that thread real hair through
        // ResolvedHead — the hairline actually moves, and the domes stop
        // interpenetrating — plus the HUD cut that decides the hair.
        ("hair",          Tests.HairTests.Register),
        // Dazzle and bullet shock on one ScreenEffects policy: first stun,
        // nearer muzzle, shot-reaction split, and accessibility caps.
        ("screenfx",      Tests.ScreenFxTests.Register),
        // The storm's authored front mapped onto the planet's billow and a
        // story-date forecast function — changed work and failure modes,
        // not constant reads.
        ("foliagewind",   Tests.FoliageWindTests.Register),
        // The emote contract: one catalogue where a kind carries its own
        // channel, the shared-channel rule is exactly the overlap rule
        // (a pointing dancer keeps playing — the mooning-dodges-sentry
        // transfusion is honoured, not assumed away), and rhythm-locked
        // kinds are transferable.
        ("emotes",        Tests.EmoteTests.Register),
        ("pant",          Tests.PantTests.Register),
        // Heat physics in pure assertions: wind delivery of buoyant
        // speed, lean from wind contribution, character crest width and
        // demo ceiling, the dispatch pick for a downwind step.
        ("firewind",      Tests.FireWindTests.Register),
        // The exponential burn model, the contiguous-fuel-run rule and its
        // flame-tagged anchors, and fire_state's save round trip.
        ("firespread",    Tests.FireSpreadTests.Register),
        // The storm's airflow riding the grass and ferns, and not billowing
        // the other eleven prop families.
        ("grasswind",     Tests.GrassWindTests.Register),
        // The one weather algebra: the storm signal's kind table and output
        // mapping, the overcast-term retreat that lets a designed storm clear,
        // and the retreat never trimming a wind-led hurricane.
        ("weathertype",   Tests.WeatherTypeTests.Register),
        ("drift",         Tests.DriftTests.Register),
        ("snowtracks",    Tests.SnowTrackTests.Register),
        ("tracking",      Tests.TrackingTests.Register),
        ("terrainshadow", Tests.TerrainShadowTests.Register),
        ("vehicles",      Tests.VehicleTests.Register),
        ("carphysics",    Tests.CarPhysicsTests.Register),
        ("jetphysics",    Tests.JetPhysicsTests.Register),
        ("parachute",     Tests.ParachutePhysicsTests.Register),
        ("spin",          Tests.SpinTests.Register),
        ("treerange",     Tests.TreeRangeTests.Register),
        ("treegrowth",    Tests.TreeLifecycleTests.Register),
        ("watervolume",   Tests.WaterVolumeTests.Register),
        ("acoustics",     Tests.AcousticsTests.Register),
        ("music",         Tests.MusicTests.Register),
        ("chambers",      Tests.ChamberTests.Register),
        ("bossdungeon",   Tests.BossDungeonTests.Register),
        ("vehiclewalk",   Tests.VehicleWalkTests.Register),
        // Save/load carries every consequential system that can rest in the
        // world and survive out on its own: prone, settling clothes, crumbling
        // structures, spawned loot, ignited fires — all round-tripped through
        // the daemon's save.json and must read back byte-identical.
        ("persistence",   Tests.PersistenceTests.Register),
        ("worldedge",     Tests.WorldEdgeTests.Register),
        ("camera",        Tests.CameraTests.Register),
        ("rays",          Tests.RayTests.Register),
        ("clearance",     Tests.ClearanceTests.Register),
        ("celestial",     Tests.CelestialTests.Register),
        ("fog",           Tests.FogTests.Register),
        ("atmograde",     Tests.AtmosphereGradeTests.Register),
        ("update",        Tests.UpdateTests.Register),
        ("stats",         Tests.StatsTests.Register),
        ("skills",        Tests.SkillTests.Register),
        // The building vocation's copy-and-write aggregation and its
        // reinterpretation of the shared fabrication vocabulary.
        ("buildskills",   Tests.BuildSkillTests.Register),
        // The body vocation's one-time heal, honest training, pain-to-fuel
        // ladder and the batched strength ownership.
        ("bodyskills",    Tests.BodySkillTests.Register),
        // driving_efficiency's terrain share and the fuel-economy skill:
        // steep hill climbs versus highway cruising, both halves knowledge.
        ("vehicleskills", Tests.VehicleSkillTests.Register),
        ("archery",       Tests.ArcheryTests.Register),
        // Team selection and the recruit attempt contract.
        ("teams",         Tests.TeamTests.Register),
        ("bots",          Tests.BotTests.Register),
        // Capacity limits fail fast and divide cleanly across saved bays.
        ("storage",       Tests.StorageTests.Register),
        ("solar",         Tests.SolarTests.Register),
        ("totems",        Tests.TotemTests.Register),
        ("paint",         Tests.PaintTests.Register),
        // Reload parts resolve through supplies.json and batch-craft from a
        // bench, so one precedence rule serves top-up, loading, and crafting.
        ("ammorecipes",   Tests.AmmoRecipeTests.Register),
        ("casings",       Tests.CasingTests.Register),
        // Placeholder asset references fail fast and name the missing mesh,
        // rather than silently dropping the instance from the scene.
        ("preload",       Tests.PreloadTests.Register),
    };

    /// <summary>
    /// Objects registered through <see cref="AutoFree"/>; freed after every
    /// case, pass or fail.
    /// </summary>
    private static readonly List<GodotObject> _testObjects = new();

    /// <summary>
    /// The node that launched the self-test, exposed for suites that need a
    /// live host. Null when the caller passed none.
    /// </summary>
    public static Node Host { get; private set; }

    /// <summary>
    /// How a self-test child is discarded: detached from its parent, then
    /// queued for deletion. Null or already-freed nodes are ignored.
    /// </summary>
    public static void Discard(Node node)
    {
        // A node that was already freed, directly or along with a freed parent, would fail any
        // call made on it, so null and freed nodes return before the parent is touched.
        if (node == null || !GodotObject.IsInstanceValid(node)) return;
        // Detach first because QueueFree only deletes at the end of the frame. Until then a
        // still-parented node would remain visible to tree lookups and to the next check run in
        // the same frame.
        node.GetParent()?.RemoveChild(node);
        node.QueueFree();
    }

    /// <summary>
    /// Did the command line ask for the self-test? When it did not, this
    /// returns false and the caller carries on.
    /// </summary>
    public static bool TryRun(out int exitCode, Node host = null)
    {
        // The out value is set on every path, so a caller that gets false still reads 0.
        exitCode = 0;
        // Host is replaced on every call, before the flag check, so it changes even when the
        // self-test is not requested.
        Host = host;
        // Engine arguments and the user arguments after `--` are scanned together, so the flag is
        // found on either side of `--`.
        string[] args = [.. OS.GetCmdlineArgs(), .. OS.GetCmdlineUserArgs()];
        string filter = string.Empty;
        bool requested = false;

        foreach (string arg in args)
        {
            // The bare flag leaves the filter empty, which runs every suite. It does not clear a
            // filter that an earlier `--selftest=` already set.
            if (arg == "--selftest") requested = true;
            else if (arg.StartsWith("--selftest=", StringComparison.Ordinal))
            {
                requested = true;
                // 11 is the length of "--selftest=". "--selftest=worldgen,erosion" yields
                // "worldgen,erosion", and a bare "--selftest=" yields an empty filter, which means
                // all suites. When the flag appears more than once, the last filter wins.
                filter = arg[11..];
            }
        }

        // Nothing runs unless one of the two flag forms was present.
        if (!requested) return false;

        exitCode = Run(filter);
        return true;
    }

    /// <summary>
    /// Run the suites named in <paramref name="filter"/> (comma-separated,
    /// case-insensitive, empty = all) and print results. Returns 0 when
    /// every case passed, 1 otherwise.
    /// </summary>
    public static int Run(string filter)
    {
        // Names are split on commas, trimmed, emptied entries dropped, then lowercased. "
        // Worldgen,,EROSION " becomes {worldgen, erosion}, and a filter of only commas gives an
        // empty set, which runs everything. The set compares case-sensitively, so a table name
        // with capitals could never be selected.
        HashSet<string> wanted = new(filter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static name => name.ToLowerInvariant()));

        // The timing covers suite registration as well as case execution.
        Stopwatch sw = Stopwatch.StartNew();
        int passed = 0;
        List<string> failures = [];
        List<string> ran = [];

        // Suites always run in table order, whatever order the filter lists them in. Repeated
        // filter names collapse into one run.
        foreach ((string name, Action<Suite> register) suite in Suites)
        {
            // A filter name that matches no suite is skipped silently. It is reported only when
            // nothing at all matched.
            if (wanted.Count > 0 && !wanted.Contains(suite.name)) continue;
            ran.Add(suite.name);

            // A new Suite per run, and Register is called only for selected suites, so unselected
            // suites never build their cases.
            Suite batch = new(suite.name);
            suite.register(batch);

            // Cases run in registration order. A failing case does not stop the ones after it.
            foreach (Case test in batch.Cases)
            {
                string label = $"{suite.name}/{test.Name}";
                // Execute returns null for a pass, otherwise the message to report.
                string failure = Execute(test);
                if (failure == null)
                {
                    passed++;
                    GD.Print($"[selftest]   pass  {label}");
                }
                else
                {
                    failures.Add($"{label}: {failure}");
                    GD.PrintErr($"[selftest]   FAIL  {label}: {failure}");
                }
            }
        }

        // Checked after the loop: a filter that selected nothing fails with exit code 1 rather
        // than passing vacuously with zero tests.
        if (ran.Count == 0)
        {
            // Listing every known name shows at once whether the filter was misspelt.
            GD.PrintErr($"[selftest] no suite matched '{filter}'. " +
                $"Known suites: {string.Join(", ", Suites.Select(static s => s.Name))}");
            return 1;
        }

        sw.Stop();
        if (failures.Count > 0)
        {
            // The total is passes plus failures. For example, 2 failures and 40 passes print "2 of
            // 42".
            GD.PrintErr($"[selftest] FAIL — {failures.Count} of {passed + failures.Count} " +
                $"in {sw.ElapsedMilliseconds} ms");
            // Failures are repeated after the per-case lines so they sit together at the end of
            // the log.
            foreach (string f in failures) GD.PrintErr($"[selftest]   {f}");
            // The failing path returns here, so the forced collection below only happens when
            // every case passed.
            return 1;
        }

        GD.Print($"[selftest] PASS — {passed} test(s) across {ran.Count} suite(s) " +
            $"in {sw.ElapsedMilliseconds} ms");

        // The first collection queues finalizers and the wait runs them. The second collection
        // then reclaims the objects those finalizers released.
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        System.GC.Collect();
        return 0;
    }

    /// <summary>
    /// Register an Object the test constructed. Freed after every case,
    /// pass or fail.
    /// </summary>
    public static T AutoFree<T>(T obj) where T : GodotObject
    {
        // Returns its argument so it can wrap a constructor inline, e.g. `var n = AutoFree(new
        // Node3D());`. The list is emptied only after a case finishes, so an object registered
        // outside any case is freed after the next case that runs.
        _testObjects.Add(obj);
        return obj;
    }

    /// <summary>
    /// Every outcome of a case becomes either null or a message. Registered objects are freed in
    /// the finally block, so cleanup runs even when the body throws.
    /// </summary>
    private static string Execute(Case test)
    {
        try
        {
            test.Body();
            return null;
        }
        catch (AssertionException e)
        {
            // Assertion messages are reported as written. Only unexpected exceptions get the
            // type-name prefix.
            return e.Message;
        }
        catch (Exception e)
        {
            // For example: "threw NullReferenceException: Object reference not set to an instance
            // of an object."
            return $"threw {e.GetType().Name}: {e.Message}";
        }
        finally
        {
            // Reverse order: a Node holds the Mesh/Material RefCounted
            // references its probe constructed, so the node has to go
            // first or those resources leak at exit as ObjectDB
            // "resources still in use" reports.
            for (int i = _testObjects.Count - 1; i >= 0; i--)
            {
                // Objects the case freed itself, or that went with an earlier-freed parent, fail
                // IsInstanceValid and are skipped instead of being freed twice.
                GodotObject obj = _testObjects[i];
                if (GodotObject.IsInstanceValid(obj)) obj.Free();
            }
            // Cleared so the next case starts with an empty list and frees only its own objects.
            _testObjects.Clear();
        }
    }

    /// <summary>
    /// Name is used only in the "suite/name" label, and Body runs once per run.
    /// </summary>
    public sealed record Case(string Name, Action Body);

    /// <summary>Collects named tests. Deliberately no implicit conversions.</summary>
    public sealed class Suite
    {
        private readonly List<Case> _cases = new();

        public Suite(string name) => Name = name;

        public string Name { get; }
        public IReadOnlyList<Case> Cases => _cases;

        /// <summary>
        /// Duplicate names are allowed. Both cases run, and their labels are identical.
        /// </summary>
        public void Test(string name, Action body) => _cases.Add(new Case(name, body));
    }

    /// <summary>
    /// A separate type lets Execute tell a failed check from an unexpected throw.
    /// </summary>
    public sealed class AssertionException(string message) : Exception(message);

    public static class Assert
    {
        public static void True(bool condition, string what)
        {
            if (!condition) throw new AssertionException(what);
        }

        /// <summary>
        /// Inverts the condition, so the message describes the expected state the same way True
        /// does.
        /// </summary>
        public static void False(bool condition, string what) => True(!condition, what);

        public static void Equal<T>(T expected, T actual, string what)
        {
            // This uses the type's default equality. For float, NaN equals NaN and 0f equals -0f,
            // so use Identical when the bit pattern matters. Reference types without an Equals
            // override compare by reference.
            if (!EqualityComparer<T>.Default.Equals(expected, actual))
                throw new AssertionException($"{what}: expected {expected}, got {actual}");
        }

        public static void Identical(float expected, float actual, string what)
        {
            // The raw bit patterns are compared, so 0f and -0f differ. The "R" format prints
            // enough digits to show two values that look identical.
            if (BitConverter.SingleToInt32Bits(expected) != BitConverter.SingleToInt32Bits(actual))
                throw new AssertionException($"{what}: expected {expected:R}, got {actual:R}");
        }

        public static void Near(float expected, float actual, float tolerance, string what)
        {
            // Spelled positively on purpose: `Abs(a-b) > tol` is also true when
            // either side is NaN, so a silent NaN would FAIL this with a
            // confusing delta instead of reading as the corruption it is.
            if (!(Math.Abs(expected - actual) <= tolerance))
                throw new AssertionException(
                    $"{what}: expected {expected:0.####} ± {tolerance:0.####}, got {actual:0.####}");
        }

        /// <summary>
        /// Same NaN rule as the float overload. A negative tolerance can never pass.
        /// </summary>
        public static void Near(double expected, double actual, double tolerance, string what)
        {
            if (!(Math.Abs(expected - actual) <= tolerance))
                throw new AssertionException(
                    $"{what}: expected {expected:0.######} ± {tolerance:0.######}, got {actual:0.######}");
        }

        /// <summary>Transform3D has no ≈ operator and Godot's own is exact.</summary>
        public static bool Close(Vector3 a, Vector3 b, float tolerance = 1e-5f) =>
            Math.Abs(a.X - b.X) <= tolerance &&
            Math.Abs(a.Y - b.Y) <= tolerance &&
            Math.Abs(a.Z - b.Z) <= tolerance;

        /// <summary>
        /// This compares the three basis columns and the origin component by component. The
        /// tolerance is absolute, not relative to magnitude, and any NaN component makes the result
        /// false. It returns a bool instead of throwing, so wrap it in True.
        /// </summary>
        public static bool Close(Transform3D a, Transform3D b, float tolerance = 1e-5f) =>
            Close(a.Basis.X, b.Basis.X, tolerance) &&
            Close(a.Basis.Y, b.Basis.Y, tolerance) &&
            Close(a.Basis.Z, b.Basis.Z, tolerance) &&
            Close(a.Origin, b.Origin, tolerance);

        public static void InRange(float value, float low, float high, string what)
        {
            // Both ends are inclusive, NaN fails because the test is written positively, and low >
            // high can never pass. For example, InRange(1f, 0f, 1f) passes.
            if (!(value >= low && value <= high))
                throw new AssertionException(
                    $"{what}: {value:0.####} outside [{low:0.####}, {high:0.####}]");
        }

        /// <summary>
        /// NaN is the failure mode that hides: every comparison against it
        /// is false, so a suite that only range-checks would pass through
        /// a corrupted value.
        /// </summary>
        public static void Finite(float value, string what)
        {
            // Both infinities are rejected as well as NaN.
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new AssertionException($"{what}: not finite ({value})");
        }

        public static void NotEmpty<T>(IReadOnlyCollection<T> items, string what)
        {
            // Only the element count is checked. An empty collection fails, and elements are never
            // inspected.
            if (items.Count == 0) throw new AssertionException($"{what}: empty");
        }

        /// <summary>Fail outright — for a check that is not a value
        /// comparison.</summary>
        public static void Fail(string what)
            => throw new AssertionException(what);
    }
}
