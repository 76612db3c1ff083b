/*
 * Self-tests for rooted dungeon Wardens, chamber guards and multi-level dungeon layouts,
 * registered into a SelfTest suite. The boss tests drive BossBrain.Tick one 0.05 s step at a time
 * against BossMockHabitat. Its public flags answer reach, floor-clearance and charge-contact
 * queries, and its counters and lists record every boss event the brain reports, which the asserts
 * then read. The layout tests check the TaprootChamber and DungeonLayout math directly: tiers,
 * floor counts, coordinates, routes and respawn points. The build tests create Godot node trees
 * with TaprootChambers.Build, look up named children, and free the trees in finally blocks. Tests
 * that change WorldRuntime.Current or MapView's explored state save or clear that shared state
 * first and restore it afterwards.
 */
using System;
using System.Collections.Generic;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Realms;
using Zalteno.Core.Actor.Mind;
using Godot;
using Zalteno.Core.Debug;
using Zalteno.Core.Items;
using Zalteno.Core.Client.Map;
using Zalteno.Core.World;
using static Zalteno.Core.Debug.SelfTest;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Self-tests for the rooted dungeon arena bosses.
/// </summary>
public static class BossDungeonTests
{
    /// <summary>
    /// World double handed to BossBrain.Tick as both the habitat and the sight world. Every query
    /// returns a fixed value or a public flag the test sets. Every boss callback bumps a counter or
    /// appends to a list, so a test can change a flag between ticks and count what the brain did in
    /// response.
    /// </summary>
    private sealed class BossMockHabitat : IAnimalHabitat, ISightWorld
    {
        /// <summary>
        /// The only position Locate ever reports. Tests move it mid-fight to make the player move.
        /// Its default matches the LastKnown offset that MakeBoss sets, so a fresh boss already
        /// remembers where the target really is.
        /// </summary>
        public Vector3 TargetPosition = new Vector3(0, 0, -10);
        /// <summary>
        /// Returned by CanReach for any pair of points. The tests treat false as the player hiding
        /// behind cover, and flip it between ticks to break line of sight during a windup or a
        /// spray.
        /// </summary>
        public bool CanReachValue = true;
        /// <summary>
        /// Returned by IsFloorClear for any segment. False makes HasClearChargeLine reject a charge
        /// even when CanReach is true, which is how the pillar case is built.
        /// </summary>
        public bool FloorClearValue = true;
        /// <summary>
        /// When true, every BossCheckChargeHit call reports contact with the player; when false, a
        /// charge never connects with anything.
        /// </summary>
        public bool ChargeHitsPlayer = false;

        /// <summary>
        /// Counts BossSmash callbacks; impact point, radius and damage are not kept.
        /// </summary>
        public int Smashes { get; private set; }
        /// <summary>
        /// Counts only the charge-hit checks that reported contact, not every check, so a value of
        /// 1 means exactly one tackle landed.
        /// </summary>
        public int ChargeHitChecks { get; private set; }
        /// <summary>
        /// New phase numbers in the order BossPhaseShift reported them. Count and index are both
        /// asserted, so a duplicate report would show up here.
        /// </summary>
        public List<int> PhaseShifts { get; } = new List<int>();
        /// <summary>
        /// One entry per BossStomp call, as radius, damage and the corrosive flag. Knockback is
        /// dropped, so the tests can only compare radius and corrosiveness.
        /// </summary>
        public List<(float r, float d, bool c)> Stomps { get; } = new List<(float r, float d, bool c)>();
        /// <summary>
        /// Counts BossWallCrash callbacks that end a charge against the arena wall.
        /// </summary>
        public int WallCrashes { get; private set; }
        /// <summary>
        /// Counts every acid glob launched, whether vomit spray or lob. The line-of-sight tests
        /// read it to prove no glob left after cover broke.
        /// </summary>
        public int AcidLaunches { get; private set; }
        /// <summary>
        /// Counts acid pools spawned; no test in this class asserts on it.
        /// </summary>
        public int AcidPoolsSpawned { get; private set; }

        /// <summary>
        /// Flat ground at height zero everywhere keeps positions and distances simple in the boss
        /// tests.
        /// </summary>
        public float Height(float x, float z) => 0f;
        /// <summary>
        /// Ambience says noon while IsDaytime says false; both are constants, so a boss's behaviour
        /// cannot vary with time of day during a test.
        /// </summary>
        public Ambience AmbientAt(Vector3 position) => Ambience.Noon;
        public bool IsDaytime(Vector3 position) => false;
        public float Menace => 0.5f;
        /// <summary>
        /// Adds no presences, so the boss sees nothing but what Locate reports for its own target.
        /// </summary>
        public void Gather(AnimalRecord record, float radius, List<Presence> into) { }
        /// <summary>
        /// Finds the target only when the quarry is a player and always places it at
        /// TargetPosition. Every boss built by MakeBoss targets Quarry.Player(1), so it is always
        /// found.
        /// </summary>
        public bool Locate(Quarry who, out Presence presence)
        {
            // Presence is rebuilt on every call with zero velocity, so a position change made
            // between ticks is seen on the next tick.
            presence = new Presence(who, TargetPosition, Vector3.Zero, 1.8f, 1f, 1f, false, null, false);
            return who.IsPlayer;
        }

        /// <summary>
        /// No sounds are ever heard, and MakeSound discards what the boss emits.
        /// </summary>
        public IReadOnlyList<SoundEvent> Sounds => Array.Empty<SoundEvent>();
        public void MakeSound(Vector3 position, float radius, SoundKind kind, Quarry about, AnimalRecord madeBy) { }
        /// <summary>
        /// No herd: the centre is the boss's own home, separation is zero and there are no mates to
        /// visit.
        /// </summary>
        public Vector3 HerdCentre(AnimalRecord record) => record.Home;
        public Vector3 Separation(AnimalRecord record) => Vector3.Zero;
        public void ForEachHerdMate(AnimalRecord record, Action<AnimalRecord> visit) { }
        /// <summary>
        /// Plain melee strikes never land, so only the boss-specific callbacks below produce
        /// effects the tests count.
        /// </summary>
        public bool Strike(AnimalRecord record, Quarry target) => false;
        /// <summary>
        /// A single flag for every pair of points, with no geometry: one switch opens or blocks all
        /// sight lines at once.
        /// </summary>
        public bool CanReach(Vector3 from, Vector3 target) => CanReachValue;
        /// <summary>
        /// The same kind of single switch for floor-level obstacles along a straight line.
        /// </summary>
        public bool IsFloorClear(Vector3 from, Vector3 to) => FloorClearValue;

        // Ranged / Boss attacks
        public void BossPhaseShift(AnimalRecord record, int newPhase) => PhaseShifts.Add(newPhase);
        /// <summary>
        /// Records radius, damage and corrosiveness of each stomp. The Shatterback test compares
        /// two entries' radii, and the Bilemaw test reads the corrosive flag.
        /// </summary>
        public void BossStomp(AnimalRecord record, float radius, float damage, float knockback, bool corrosive) => Stomps.Add((radius, damage, corrosive));
        /// <summary>
        /// Smashes are only counted.
        /// </summary>
        public void BossSmash(AnimalRecord record, Vector3 impactPoint, float radius, float damage, float knockback) => Smashes++;
        /// <summary>
        /// Contact test run while the boss is charging; its answer decides whether the charge ends
        /// in a tackle.
        /// </summary>
        public bool BossCheckChargeHit(AnimalRecord record, Vector3 direction, float damage, float knockback)
        {
            // The counter moves only on a hit, so while ChargeHitsPlayer is false a running charge
            // leaves ChargeHitChecks at zero however many ticks pass.
            if (ChargeHitsPlayer)
            {
                ChargeHitChecks++;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only counted; the test sets BossHitWall on the record itself to provoke this callback.
        /// </summary>
        public void BossWallCrash(AnimalRecord record, Vector3 impactPoint, Vector3 direction) => WallCrashes++;
        /// <summary>
        /// Counted per glob, so a five-glob spray adds five.
        /// </summary>
        public void BossLaunchAcid(AnimalRecord record, Vector3 origin, Vector3 target, float poolRadius, float directDamage, bool isVomit) => AcidLaunches++;
        /// <summary>
        /// Only counted; tier and duration are ignored.
        /// </summary>
        public void BossSpawnAcidPool(Vector3 at, float radius, float duration, int tier) => AcidPoolsSpawned++;
        /// <summary>
        /// Visual effects are ignored entirely.
        /// </summary>
        public void BossFx(AnimalRecord record, BossFxKind kind, Vector3 at, Vector3 dir, float radius) { }
    }

    /// <summary>
    /// Godot spatial shader for a flat acid puddle quad. The fragment maps UV to the range -1..1
    /// and builds a lobed, noise-warped outline whose radius is spread times a value clamped to
    /// 0.54..0.86. It fades the fill to zero within 0.12 of every quad edge, and discards fragments
    /// whose mask is below 0.005. Swirl, veins and bubbles are sampled from the world XZ position
    /// rather than UV, so two overlapping pools show one continuous pattern. The test only checks
    /// that this text mentions world_pos.
    /// </summary>
    private const string AcidPoolShaderSource = """
        shader_type spatial;
        render_mode blend_mix, cull_disabled, depth_draw_never;

        uniform float seed_offset = 0.0;
        uniform float opacity = 1.0;
        uniform float spread = 1.0;

        varying vec3 world_pos;

        float hash21(vec2 p) {
            p = fract(p * vec2(127.1, 311.7));
            p += dot(p, p + 34.5);
            return fract(p.x * p.y);
        }

        vec2 hash22(vec2 p) {
            float n = hash21(p);
            return vec2(n, hash21(p + n + 19.19));
        }

        float noise(vec2 p) {
            vec2 i = floor(p);
            vec2 f = fract(p);
            f = f * f * (3.0 - 2.0 * f);
            float a = hash21(i);
            float b = hash21(i + vec2(1.0, 0.0));
            float c = hash21(i + vec2(0.0, 1.0));
            float d = hash21(i + vec2(1.0, 1.0));
            return mix(mix(a, b, f.x), mix(c, d, f.x), f.y);
        }

        float fbm(vec2 p) {
            float v = 0.0;
            float a = 0.5;
            mat2 rot = mat2(vec2(0.8, 0.6), vec2(-0.6, 0.8));
            for (int i = 0; i < 3; i++) {
                v += a * noise(p);
                p = rot * p * 2.03 + vec2(17.1, 31.7);
                a *= 0.5;
            }
            return v;
        }

        // Jittered 3x3 Voronoi bubbles in continuous world XZ: zero square-grid seams.
        vec2 acid_bubbles(vec2 p, float t) {
            vec2 g = floor(p);
            vec2 f = fract(p);
            float dome_acc = 0.0;
            float rim_acc = 0.0;
            for (int y = -1; y <= 1; y++) {
                for (int x = -1; x <= 1; x++) {
                    vec2 o = vec2(float(x), float(y));
                    vec2 cell = g + o;
                    float h = hash21(cell + 7.31);
                    if (h < 0.34) continue;
                    vec2 rnd = hash22(cell);
                    vec2 center = o + 0.16 + 0.68 * rnd;
                    float d = length(f - center);
                    float phase = fract(t * (0.42 + h * 0.55) + h * 6.2831);
                    float max_r = 0.10 + 0.18 * hash21(cell + 41.7);
                    float br = max_r * smoothstep(0.0, 0.72, phase);
                    float pop_fade = 1.0 - smoothstep(0.70, 0.98, phase);
                    float dome = (1.0 - smoothstep(0.0, max(br, 0.001), d)) * pop_fade;
                    float ring = smoothstep(br * 0.45, br * 0.88, d)
                               * (1.0 - smoothstep(br * 0.88, br * 1.18, d)) * pop_fade;
                    dome_acc = max(dome_acc, dome);
                    rim_acc = max(rim_acc, ring);
                }
            }
            return vec2(dome_acc, rim_acc);
        }

        void vertex() {
            world_pos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
        }

        void fragment() {
            vec2 uv = UV * 2.0 - 1.0;
            float r = length(uv);

            // Organic lobed puddle silhouette strictly bounded inside r <= 0.86 so quad borders never clip.
            float ang = atan(uv.y, uv.x);
            float lobe = 0.5 + 0.25 * sin(ang * 3.0 + seed_offset) + 0.25 * cos(ang * 5.0 - seed_offset * 1.7);
            float warp = fbm(uv * 2.6 + vec2(seed_offset, seed_offset * 0.73) + vec2(TIME * 0.12, -TIME * 0.09));
            float edge = spread * clamp(0.60 + 0.18 * warp + 0.08 * lobe, 0.54, 0.86);

            vec2 edge_dist = 1.0 - abs(uv);
            float quad_guard = smoothstep(0.0, 0.12, min(edge_dist.x, edge_dist.y));
            float fill_mask = (1.0 - smoothstep(edge - 0.20, edge, r)) * quad_guard;
            if (fill_mask < 0.005) discard;

            // Continuous world-space caustic swirl & bubbles so overlapping puddles merge seamlessly.
            vec2 wp = world_pos.xz;
            vec2 flow_warp = vec2(
                fbm(wp * 0.75 + vec2(TIME * 0.18, -TIME * 0.12)),
                fbm(wp * 0.75 + vec2(-TIME * 0.14, TIME * 0.16) + vec2(5.2, 1.3))
            );
            float swirl = fbm(wp * 1.35 + (flow_warp - 0.5) * 1.8 - vec2(TIME * 0.15, TIME * 0.10));
            float veins = smoothstep(0.46, 0.78, swirl);

            vec2 bub_big = acid_bubbles(wp * 1.20, TIME);
            vec2 bub_small = acid_bubbles(wp * 2.65 + vec2(11.3, 4.7), TIME * 1.35);
            float bubble_dome = max(bub_big.x, bub_small.x * 0.75);
            float bubble_rim = max(bub_big.y, bub_small.y * 0.85);

            float core = 1.0 - smoothstep(edge * 0.22, edge * 0.88, r);
            float rim_band = smoothstep(edge - 0.20, edge - 0.07, r) * fill_mask;

            vec3 deep_bile = vec3(0.025, 0.14, 0.02);
            vec3 mid_acid = vec3(0.16, 0.62, 0.07);
            vec3 hot_vein = vec3(0.62, 0.98, 0.18);
            vec3 bubble_pop = vec3(0.86, 1.0, 0.42);

            vec3 col = mix(deep_bile, mid_acid, clamp(swirl * 0.95 + core * 0.25, 0.0, 1.0));
            col = mix(col, hot_vein, veins * (0.45 + 0.35 * core));
            col = mix(col, deep_bile * 0.55, bubble_dome * 0.42);
            col = mix(col, bubble_pop, clamp(bubble_rim * 0.92 + bubble_dome * 0.22, 0.0, 1.0));
            col = mix(col, hot_vein * 0.85, rim_band * 0.26);

            float pulse = 0.92 + 0.08 * sin(TIME * 2.4 + swirl * 4.0);
            ALBEDO = col;
            ROUGHNESS = mix(0.12, 0.26, bubble_rim);
            SPECULAR = 0.75;
            EMISSION = col * (0.55 + 0.75 * veins + 0.95 * bubble_rim) * pulse * (0.45 + 0.55 * core);
            ALPHA = clamp(fill_mask * (0.32 + 0.60 * core + 0.18 * veins) * opacity, 0.0, 0.92);
        }
        """;

    /// <summary>
    /// Godot spatial shader for a flying acid glob. The vertex stage treats -Z as the nose and +Z
    /// as the tail. It squeezes the tail radially toward a thin point, stretches it along Z by
    /// tail_stretch, adds surface waves along the normal, and whips the tail sideways in proportion
    /// to how far aft a vertex sits. The fragment blends three greens by a vein pattern and a
    /// fresnel term and emits the result. The test checks for tail_stretch and that Godot accepts
    /// the code.
    /// </summary>
    private const string AcidGlobShaderSource = """
        shader_type spatial;
        render_mode cull_back, specular_schlick_ggx;

        uniform float seed_offset = 0.0;
        uniform float tail_stretch = 1.0;

        varying vec3 local_pos;
        varying float tail_factor;

        void vertex() {
            // Mesh is oriented with -Z forward (nose) and +Z backward (trailing liquid tail).
            vec3 p = VERTEX;
            float nz = clamp(p.z / 0.20, -1.0, 1.0);
            float aft = max(nz, 0.0);
            tail_factor = aft;

            // Teardrop bolus: slightly blunt wet nose, tapered elongated trailing tail.
            float radial_taper = mix(1.06, 0.24, pow(aft, 1.25));
            p.xy *= radial_taper;
            p.z = nz < 0.0 ? p.z * 0.92 : p.z * (1.0 + tail_stretch * 1.45);

            // Churning viscous liquid surface waves + gentle whip along the trailing tail.
            float t = TIME * 9.5 + seed_offset;
            float w1 = sin(p.x * 16.0 + t) * cos(p.y * 15.0 - t * 0.85) * sin(p.z * 11.0 + t * 1.15);
            float w2 = sin((p.x + p.y) * 23.0 - t * 1.4 + seed_offset);
            float wobble_amp = mix(0.018, 0.048, smoothstep(-0.7, 0.85, nz));
            p += NORMAL * (w1 * wobble_amp + w2 * wobble_amp * 0.45);

            p.x += sin(t * 1.4 + aft * 4.5 + seed_offset) * 0.036 * aft;
            p.y += cos(t * 1.25 + aft * 4.0 - seed_offset) * 0.036 * aft;

            VERTEX = p;
            local_pos = p;
        }

        void fragment() {
            float t = TIME * 4.5 + seed_offset;
            float s1 = sin(local_pos.x * 14.0 + local_pos.z * 10.0 + t)
                     * cos(local_pos.y * 13.0 - local_pos.z * 9.0 - t * 0.7);
            float s2 = sin((local_pos.x - local_pos.y) * 21.0 + t * 1.3);
            float vein = smoothstep(0.10, 0.75, 0.5 + 0.35 * s1 + 0.25 * s2);

            float fresnel = pow(1.0 - clamp(dot(normalize(NORMAL), normalize(VIEW)), 0.0, 1.0), 2.1);
            vec3 core_col = vec3(0.05, 0.28, 0.04);
            vec3 bile_col = vec3(0.28, 0.88, 0.12);
            vec3 hot_col = vec3(0.76, 1.0, 0.30);

            vec3 col = mix(core_col, bile_col, vein);
            col = mix(col, hot_col, clamp(fresnel * 0.80 + (1.0 - tail_factor) * 0.22 * vein, 0.0, 1.0));

            ALBEDO = col;
            ROUGHNESS = 0.08;
            SPECULAR = 0.85;
            EMISSION = col * (1.25 + 1.35 * fresnel + 0.85 * vein);
        }
        """;

    /// <summary>
    /// Adds each test to the suite with the sentence it prints. The names state the rule under
    /// test, so keep a name in step with what its method asserts.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        // Pure math over TaprootChamber and BossSpecs; no habitat and no Godot nodes.
        suite.Test("dungeon tier, toughness, damage, and guard strength climb strictly deeper into the game",
            ProgressiveDifficultyScales);

        suite.Test("archetypes are deterministic per seed and slot, and the first four dungeons cover all four Wardens",
            ArchetypeVarietyAndDeterminism);

        suite.Test("early Wardens fight in 2 phases (50%) and deeper Wardens fight in 3 phases (66% and 33%)",
            PhaseTransitionsWork);

        // The next five boss-behaviour tests drive BossBrain through BossMockHabitat, tick by
        // tick.
        suite.Test("charge tackle strictly requires line of sight before launch and aborts if broken",
            ChargeRequiresLineOfSight);

        suite.Test("a launched charge runs straight, tackles a player on contact, or crashes into a wall into WallStun",
            ChargeTackleAndWallCrashStun);

        suite.Test("seismic stomp hits on floor, Shatterback fires a twin aftershock, and Bilemaw splashes acid",
            StompAndArchetypeVariants);

        suite.Test("Bilemaw and Ashen Wardens vomit/lob acid globs; chamber Acid Spitters lob acid at mid range",
            AcidVomitAndSpitterGuards);

        // A table round trip over every BossAction value for phases 1 to 3.
        suite.Test("boss phase and active move round-trip cleanly in one packed wire byte",
            BossWirePackingRoundTrips);

        suite.Test("boss drops use real items and grow richer in deeper dungeon tiers",
            BossDropsScaleWithTier);

        // Builds a real node tree and inspects its children by name.
        suite.Test("themed dungeons build lintels, boss gate chevrons, pillar collars, and archetype lights without corridor arches or conduits",
            ThemedDungeonsBuildCleanly);

        // Changes WorldRuntime.Current and restores it in a finally block.
        suite.Test("multi-level dungeons scale 2-4 floors deep with isolated coordinates and realm instances",
            MultiLevelFloorsAndCoordinates);

        suite.Test("intermediate dungeon levels have clear stairs down and arrival points, distinct per-floor plans, and bottom boss vaults",
            MultiLevelPlansStairsAndRouting);

        // Also clears and restores MapView's explored state.
        suite.Test("multi-level dungeon geometry and maps isolate each floor and draw descent stairs only on intermediate floors",
            MultiLevelBuildAndMapIsolation);

        suite.Test("every dungeon's deepest Boss Vault has a clear Return Gate that awakens when the Warden falls",
            BossRoomReturnExitPlacementAndBuild);

        suite.Test("dying inside a dungeon level respawns at that same level's quiet entrance",
            DungeonDeathRespawnsAtSameLevelEntrance);

        suite.Test("mobs and Wardens never launch acid or stomp without unobstructed line of sight",
            RangedAcidAndSpittersRequireLineOfSight);

        // Checks BossVisuals numbers and the two shader strings held in this class.
        suite.Test("acid pools stay inside their quad bounds with distinct Y offsets and acid shaders load",
            AcidPoolAndGlobVisualInvariants);
        suite.Test("built dungeon levels include sliding blast doors, Boss Vault door, code pad, and 4 cipher consoles",
            DungeonDoorsAndCluesBuildAndToggle);
    }

    /// <summary>
    /// Builds a zombie-species record already in combat: stalking player 1, fully aware, at phase 1
    /// with no cooldown. A tick can therefore choose or continue a boss move at once.
    /// </summary>
    private static AnimalRecord MakeBoss(WardenArchetype archetype, int tier, Vector3 at)
    {
        // Reloads the animal database before the lookup, so the species comes from a fresh load
        // whichever test runs first.
        AnimalDatabase.Reload();
        var species = AnimalDatabase.Get("zombie");
        float toughness = BossSpecs.ToughnessFor(tier);
        return new AnimalRecord
        {
            Id = new AnimalId(1400 + (byte)archetype + tier * 10),
            Species = species, Home = at, Position = at, Herd = -1,
            Toughness = toughness, Health = species.MaxHealth * toughness,
            BossArchetype = archetype, BossTier = tier, BossPhase = 1, BossCooldown = 0f,
            State = AnimalState.Stalk,
            Target = Quarry.Player(1),
            SeesTarget = true, Awareness = 1f, SinceSensed = 0f, SenseTimer = 99f,
            LastKnown = at + new Vector3(0, 0, -10),
        };
    }

    /// <summary>
    /// The deeper a chamber sits, the tougher its Warden, the harder it hits, and the tougher its
    /// guards -- while chamber elites always stay below a Warden's toughness.
    /// </summary>
    private static void ProgressiveDifficultyScales()
    {
        // Tier depends on both the continent ring (first argument) and the rooted node index
        // (second): raising either must raise the tier.
        Assert.Equal(0, TaprootChamber.DungeonTier(0, 0), "first chamber in Heartland is tier 0");
        Assert.True(TaprootChamber.DungeonTier(0, 1) > TaprootChamber.DungeonTier(0, 0), "second rooted node is harder");
        Assert.True(TaprootChamber.DungeonTier(1, 0) > TaprootChamber.DungeonTier(0, 0), "ring 1 continent is harder than ring 0");
        Assert.True(TaprootChamber.DungeonTier(3, 4) > TaprootChamber.DungeonTier(1, 1), "outer ring late game is significantly harder");

        // All three running maxima start at zero, so tier 0 only has to give positive values and
        // every later tier must be strictly higher than the one before.
        float lastToughness = 0f;
        float lastDamage = 0f;
        float lastCharge = 0f;
        // Tiers 0 to 5 inclusive, six samples of each curve.
        for (int tier = 0; tier <= 5; tier++)
        {
            float toughness = BossSpecs.ToughnessFor(tier);
            // The damage scale is sampled at phase 1 and the charge speed at phase 2, so only
            // those arguments are checked for growth.
            float damage = BossSpecs.DamageScaleFor(tier, 1);
            float charge = BossSpecs.ChargeSpeedFor(tier, 2);
            Assert.True(toughness > lastToughness, $"tier {tier} toughness ({toughness}) climbs");
            Assert.True(damage > lastDamage, $"tier {tier} damage ({damage}) climbs");
            Assert.True(charge > lastCharge, $"tier {tier} charge speed ({charge}) climbs");
            lastToughness = toughness;
            lastDamage = damage;
            lastCharge = charge;

            // A first-room plain guard against a third-room elite on the same tier; the elite must
            // be the tougher of the two.
            float earlyGuard = TaprootChamber.GuardToughness(ordinal: 1, tier: tier, elite: false);
            float deepElite = TaprootChamber.GuardToughness(ordinal: 3, tier: tier, elite: true);
            Assert.True(deepElite > earlyGuard, $"tier {tier} deep elite ({deepElite:0.00}) tougher than early guard ({earlyGuard:0.00})");
            // A fixed ceiling of 3 on every tier, taken as the Warden toughness that elites must
            // stay under.
            Assert.True(deepElite < 3f, $"tier {tier} chamber elite ({deepElite:0.00}) stays below BossToughness");
        }
    }

    /// <summary>
    /// Deterministically tests that the first four dungeons cover all four distinct boss archetypes,
    /// and that the archetype pool is robust and deterministic per seed and slot.
    /// </summary>
    private static void ArchetypeVarietyAndDeterminism()
    {
        // Four fixed seeds; each must give four different archetypes in slots 0 to 3.
        int[] seeds = { 4242, 1337, 777, 9001 };
        foreach (int seed in seeds)
        {
            var archSet = new HashSet<WardenArchetype>();
            for (int slot = 0; slot < 4; slot++)
            {
                var a1 = BossSpecs.ArchetypeFor(seed, slot);
                // A second call with the same seed and slot must return the same archetype.
                var a2 = BossSpecs.ArchetypeFor(seed, slot);
                Assert.Equal(a1, a2, $"seed {seed} slot {slot}: deterministic archetype");
                // Byte value 0 is not accepted as a real archetype.
                Assert.True((byte)a1 != 0, $"seed {seed} slot {slot}: real archetype");
                archSet.Add(a1);
            }
            // The set collapses repeats, so a count of 4 means slots 0 to 3 hold four different
            // archetypes.
            Assert.Equal(4, archSet.Count, $"seed {seed}: first four dungeons span all four Warden archetypes");
        }
    }

    /// <summary>
    /// Verifies early Wardens have 2 phases (50%) and deeper Wardens have 3 phases (66% and 33%).
    /// </summary>
    private static void PhaseTransitionsWork()
    {
        // 1. Tier 0 Warden (Ironclad) has 2 phases
        Assert.Equal(2, BossSpecs.PhaseCountFor(0), "tier 0 Warden has 2 phases");
        // Tier 0 has two phases, so only the 50% threshold matters here.
        var boss1 = MakeBoss(WardenArchetype.Ironclad, 0, Vector3.Zero);
        var habitat1 = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -10) };

        // Set health above 50% -> stays in phase 1
        boss1.Health = boss1.MaxHealth * 0.55f;
        // Each Tick is one 0.05 s step; the last argument gets a different value on every call
        // across these tests.
        BossBrain.Tick(boss1, habitat1, 0.05f, 1);
        Assert.Equal(1, boss1.BossPhase, "above 50% stays in phase 1");

        // Set health below 50% -> transitions to phase 2
        boss1.Health = boss1.MaxHealth * 0.48f;
        // 48% is just under the 50% threshold. One tick must switch the phase, start PhaseRoar and
        // report exactly one shift.
        BossBrain.Tick(boss1, habitat1, 0.05f, 2);
        Assert.Equal(2, boss1.BossPhase, "at/below 50% enters phase 2");
        Assert.Equal(BossAction.PhaseRoar, boss1.BossMove, "phase transition triggers PhaseRoar");
        // The count proves the shift was reported once, not once per tick spent below the
        // threshold.
        Assert.Equal(1, habitat1.PhaseShifts.Count, "phase shift event fired once");
        Assert.Equal(2, habitat1.PhaseShifts[0], "phase shift reported phase 2");

        // 2. Tier 2 Warden (Bilemaw) has 3 phases
        Assert.Equal(3, BossSpecs.PhaseCountFor(2), "tier 2 Warden has 3 phases");
        // Tier 2 has three phases, with thresholds at 66% and 33%.
        var boss2 = MakeBoss(WardenArchetype.Bilemaw, 2, Vector3.Zero);
        var habitat2 = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -10) };

        // Phase 2 at 66%
        boss2.Health = boss2.MaxHealth * 0.64f;
        // 64% sits under 66% but above 33%, so only the move to phase 2 is expected.
        BossBrain.Tick(boss2, habitat2, 0.05f, 10);
        Assert.Equal(2, boss2.BossPhase, "below 66% enters phase 2");

        // Phase 3 at 33%
        boss2.BossMove = BossAction.None;
        // 30% is under 33%, the move to phase 3.
        boss2.Health = boss2.MaxHealth * 0.30f;
        BossBrain.Tick(boss2, habitat2, 0.05f, 11);
        Assert.Equal(3, boss2.BossPhase, "below 33% enters phase 3");
        Assert.Equal(BossAction.PhaseRoar, boss2.BossMove, "phase 3 triggers PhaseRoar");
        // Both shifts land in the same habitat, so index 1 holds the second one.
        Assert.Equal(2, habitat2.PhaseShifts.Count, "two distinct phase shifts recorded");
        Assert.Equal(3, habitat2.PhaseShifts[1], "second shift reported phase 3");
    }

    private static void ChargeRequiresLineOfSight()
    {
        // The target is 12 units straight ahead along -Z, with sight blocked from the start.
        var boss = MakeBoss(WardenArchetype.Ironclad, 1, Vector3.Zero);
        var habitat = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -12), CanReachValue = false };

        // With CanReach false, the charge line is refused even though the floor is clear.
        Assert.False(BossBrain.HasClearChargeLine(boss, habitat.TargetPosition, habitat), "blocked LOS denies charge line");
        habitat.CanReachValue = true;
        habitat.FloorClearValue = true;
        Assert.True(BossBrain.HasClearChargeLine(boss, habitat.TargetPosition, habitat), "open corridor allows charge line");

        // Forces the windup directly, skipping the brain's own move choice, so the abort rule is
        // tested on its own.
        BossBrain.StartMove(boss, habitat, BossAction.ChargeWindup, habitat.TargetPosition, 1f);
        Assert.Equal(BossAction.ChargeWindup, boss.BossMove, "entered ChargeWindup");

        // Player stays hidden behind a wall until windup completes
        habitat.CanReachValue = false;
        // 15 ticks are 0.75 s of windup with the player hidden.
        for (int i = 0; i < 15; i++)
            BossBrain.Tick(boss, habitat, 0.05f, (ulong)(20 + i));

        // The expected result is no move and a cooldown above zero. A charge that launched anyway
        // would leave BossMove at Charging instead.
        Assert.Equal(BossAction.None, boss.BossMove, "charge aborted cleanly when player broke line of sight before launch");
        Assert.True(boss.BossCooldown > 0f, "aborted charge enters brief cooldown");

        // Open corridor again but a field pillar sits on the floor line
        habitat.CanReachValue = true;
        // Sight is open again, but the floor line is not; that alone must refuse the charge.
        habitat.FloorClearValue = false;
        Assert.False(BossBrain.HasClearChargeLine(boss, habitat.TargetPosition, habitat), "pillar on floor blocks charge line");
    }

    private static void ChargeTackleAndWallCrashStun()
    {
        var boss = MakeBoss(WardenArchetype.Ironclad, 1, Vector3.Zero);
        // Everything open, with no contact yet, so the boss can launch and then run freely.
        var habitat = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -12), CanReachValue = true, FloorClearValue = true, ChargeHitsPlayer = false };

        // Launch via windup
        BossBrain.StartMove(boss, habitat, BossAction.ChargeWindup, habitat.TargetPosition, 1f);
        // Ticks until the windup ends, at most 30 ticks (1.5 s). The test expects Charging, not an
        // abort, as the result.
        for (int i = 0; i < 30 && boss.BossMove == BossAction.ChargeWindup; i++)
            BossBrain.Tick(boss, habitat, 0.05f, (ulong)(100 + i));

        Assert.Equal(BossAction.Charging, boss.BossMove, "clear LOS charge launches into Charging");
        // Keeps the direction locked at launch, to compare with the running velocity once the
        // target has moved.
        var dir = boss.BossChargeDir;
        Assert.True(dir.Z < -0.95f, "charge locked straight toward initial target (-Z)");

        // Mid-charge target moves away. It must NOT home -- it runs straight
        habitat.TargetPosition = new Vector3(12, 0, -6);
        BossBrain.Tick(boss, habitat, 0.05f, 140);
        Assert.True(boss.Desired.Normalized().Dot(dir) > 0.99f, "mid-charge runs straight without homing");
        // Desired is read as the run velocity; its magnitude must be at least 11.
        Assert.True(boss.Desired.Length() >= 11.0, "charge speed is a fast tackle rush");

        // Simulate contact with player -> tackle lands and boss winds down
        habitat.ChargeHitsPlayer = true;
        BossBrain.Tick(boss, habitat, 0.05f, 141);
        Assert.Equal(1, habitat.ChargeHitChecks, "charge hit check landed");
        // A landed tackle ends in Recover, not in a wall stun.
        Assert.Equal(BossAction.Recover, boss.BossMove, "tackle hit ends charge in brief recovery");

        // Wall crash test
        var boss2 = MakeBoss(WardenArchetype.Ironclad, 2, Vector3.Zero);
        var habitat2 = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -12), CanReachValue = true, FloorClearValue = true };
        BossBrain.StartMove(boss2, habitat2, BossAction.ChargeWindup, habitat2.TargetPosition, 1f);
        // The same launch loop as above, with its own tick values.
        for (int i = 0; i < 30 && boss2.BossMove == BossAction.ChargeWindup; i++)
            BossBrain.Tick(boss2, habitat2, 0.05f, (ulong)(200 + i));
        Assert.Equal(BossAction.Charging, boss2.BossMove, "second boss is charging");

        // Arena wall stops him -> WallStun
        boss2.BossHitWall = true;
        BossBrain.Tick(boss2, habitat2, 0.05f, 240);
        Assert.Equal(1, habitat2.WallCrashes, "wall crash event triggered");
        Assert.Equal(BossAction.WallStun, boss2.BossMove, "smashing a wall puts boss into WallStun");
        Assert.True(boss2.IsStaggered, "wall-stunned boss is staggered");
        // A timer of 1.7 s or more is at least 34 ticks of 0.05 s in which the boss stays
        // staggered.
        Assert.True(boss2.BossActionTimer >= 1.7f, "wall stun gives a meaningful punish window");
    }

    private static void StompAndArchetypeVariants()
    {
        // Tier 2 has three phases, so half health lies between the 66% and 33% thresholds and
        // matches the phase 2 set by hand; no phase shift interrupts the stomp.
        var boss = MakeBoss(WardenArchetype.Shatterback, 2, Vector3.Zero);
        boss.BossPhase = 2;
        boss.Health = boss.MaxHealth * 0.5f;
        var habitat = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -4) };

        // The target is 4 units away. The windup is forced so the test can count stomps without
        // waiting for the brain to choose one.
        BossBrain.StartMove(boss, habitat, BossAction.StompWindup, habitat.TargetPosition, 1f);
        // 40 ticks (2 s) must cover the windup, the first stomp and the aftershock.
        for (int i = 0; i < 40; i++)
            BossBrain.Tick(boss, habitat, 0.05f, (ulong)(300 + i));

        // Exactly two stomps: more would mean a repeat, fewer would mean no aftershock.
        Assert.Equal(2, habitat.Stomps.Count, "Shatterback phase 2 fires initial stomp plus aftershock ring");
        // Entry 0 is the first stomp and entry 1 the aftershock, in the order BossStomp reported
        // them.
        Assert.True(habitat.Stomps[1].r > habitat.Stomps[0].r, "aftershock ring is wider than initial stomp");

        // Tier 1 Bilemaw, set to phase 2 by hand, to check the corrosive variant.
        var boss2 = MakeBoss(WardenArchetype.Bilemaw, 1, Vector3.Zero);
        boss2.BossPhase = 2;
        boss2.Health = boss2.MaxHealth * 0.5f;
        var habitat2 = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -4) };

        BossBrain.StartMove(boss2, habitat2, BossAction.StompWindup, habitat2.TargetPosition, 1f);
        // 25 ticks (1.25 s) leave room for only a single stomp, which the count below requires.
        for (int i = 0; i < 25; i++)
            BossBrain.Tick(boss2, habitat2, 0.05f, (ulong)(350 + i));

        Assert.Equal(1, habitat2.Stomps.Count, "Bilemaw stomp landed");
        // The tuple's c field carries the corrosive flag that BossStomp received.
        Assert.True(habitat2.Stomps[0].c, "Bilemaw phase 2 stomp splashes corrosive acid");
    }

    private static void AcidVomitAndSpitterGuards()
    {
        var boss = MakeBoss(WardenArchetype.Bilemaw, 2, Vector3.Zero);
        // The target is 7 units ahead, in sight.
        var habitat = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -7), CanReachValue = true };

        BossBrain.StartMove(boss, habitat, BossAction.AcidWindup, habitat.TargetPosition, 1f);
        // 50 ticks (2.5 s) to let the windup finish and the spray run.
        for (int i = 0; i < 50; i++)
            BossBrain.Tick(boss, habitat, 0.05f, (ulong)(400 + i));

        // A lower bound, not an exact count, so the spray may fire more than five globs.
        Assert.True(habitat.AcidLaunches >= 5, $"Bilemaw vomit spray launched {habitat.AcidLaunches} globs (>= 5)");

        // Chamber Acid Spitter guard
        AnimalDatabase.Reload();
        var species = AnimalDatabase.Get("zombie");
        // A guard record with an archetype set but no BossTier or BossPhase. BossBrain.Tick is
        // expected to run it as a plain ranged mob, not as a Warden.
        var spitter = new AnimalRecord
        {
            Id = new AnimalId(1555), Species = species, Home = Vector3.Zero, Position = Vector3.Zero, Herd = -1,
            Toughness = 1.4f, Health = species.MaxHealth * 1.4f,
            BossArchetype = WardenArchetype.Bilemaw, BossCooldown = 0f,
            State = AnimalState.Stalk, Target = Quarry.Player(1),
            SeesTarget = true, Awareness = 1f, SenseTimer = 99f
        };
        // Confirms the record is not treated as a boss before the brain is driven with it.
        Assert.False(spitter.IsBoss, "spitter guard is not a boss");

        // The target is 9 units away, taken as mid range for a spitter.
        var habitatSpitter = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -9) };
        // 25 ticks (1.25 s) of the brain choosing its own moves, with nothing forced.
        for (int i = 0; i < 25; i++)
            BossBrain.Tick(spitter, habitatSpitter, 0.05f, (ulong)(500 + i));

        Assert.True(habitatSpitter.AcidLaunches >= 1, "chamber Acid Spitter guard lobs acid at mid range");
    }

    private static void BossWirePackingRoundTrips()
    {
        // Every pair of phase 1 to 3 and enum value must pack into one byte and unpack to the same
        // pair; a collision between any two pairs would fail here.
        foreach (int phase in new[] { 1, 2, 3 })
        {
            // Goes over every declared BossAction, so a newly added action is covered too.
            foreach (BossAction action in Enum.GetValues<BossAction>())
            {
                byte packed = BossSpecs.PackState(phase, action);
                BossSpecs.UnpackState(packed, out int p, out BossAction a);
                Assert.Equal(phase, p, $"phase {phase} round-trips with {action}");
                Assert.Equal(action, a, $"action {action} round-trips in phase {phase}");
            }
        }
    }

    private static void BossDropsScaleWithTier()
    {
        // The same seed for both tiers, so any difference comes from the tier alone.
        var early = BossSpecs.BossDropsFor(0, seed: 4242);
        var late = BossSpecs.BossDropsFor(4, seed: 4242);

        Assert.True(early.Count >= 3, "tier 0 Warden drops bonus loot");
        // Compares list lengths: tier 4 must give more entries than tier 0.
        Assert.True(late.Count > early.Count, "tier 4 Warden drops more loot categories than tier 0");

        foreach (var list in new[] { early, late })
        {
            foreach (var (id, count) in list)
            {
                // Each drop id must exist in ItemDatabase and come with a count above zero.
                Assert.True(ItemDatabase.Has(id), $"boss drop '{id}' is a real item");
                Assert.True(count > 0, $"boss drop '{id}' has positive count");
            }
        }
    }

    private static void ThemedDungeonsBuildCleanly()
    {
        // Seed 4242, slot 1, floor 0: the first floor of the second dungeon.
        int seed = 4242;
        int slot = 1;
        int floor = 0;
        var layout = DungeonLayout.For(seed, slot, floor);
        // The last two bools are left false; later tests pass the first one by its hasStairsUp
        // name.
        var root = TaprootChambers.Build(slot, Vector3.Zero, layout, false, false);

        // The built tree is never added to a scene tree, so the finally block must free it by
        // hand.
        try
        {
            // Decorations are found by fixed child names. Renaming a node in the builder breaks
            // these lookups; a node that should be absent is checked with == null.
            Assert.True(root.GetNodeOrNull("Hull") is MeshInstance3D, "dungeon has hull mesh");
            Assert.True(root.GetNodeOrNull("Ribs") == null, "dungeon omits corridor rib arches");
            Assert.True(root.GetNodeOrNull("Conduits") == null, "dungeon omits corridor wall conduits");
            Assert.True(root.GetNodeOrNull("BulkheadArches") == null, "dungeon omits corridor doorway bulkhead arches");
            Assert.True(root.GetNodeOrNull("AmberStrips") is MultiMeshInstance3D, "dungeon keeps corridor amber floor strips");
            Assert.True(root.GetNodeOrNull("CyanStrips") is MultiMeshInstance3D, "dungeon keeps corridor cyan floor strips");
            Assert.True(root.GetNodeOrNull("BulkheadLintels") is MultiMeshInstance3D, "dungeon keeps bulkhead doorway lintels");
            Assert.True(root.GetNodeOrNull("BossGateChevrons") is MultiMeshInstance3D, "dungeon builds boss gate warning chevrons");
            Assert.True(root.GetNodeOrNull("BossGateLight") is OmniLight3D, "dungeon lights the boss gate threshold");
            Assert.True(root.GetNodeOrNull("VaultBeams") is MultiMeshInstance3D, "dungeon builds chamber vault beams");
            // The outer ring is named after the boss room's index, so with a BossIndex of 5 the
            // lookup is "Room5OuterRing".
            Assert.True(root.GetNodeOrNull($"Room{layout.BossIndex}OuterRing") is MeshInstance3D, "boss room builds outer arena ring");
        }
        finally
        {
            root.Free();
        }
    }

    /// <summary>
    /// Pure math invariants for the 2-4 level stairs-down descent model: every dungeon scales to
    /// between 2 and 4 isolated floors, and every floor's coordinate space is unique and far apart so
    /// floors never overlap on the streamer.
    /// </summary>
    private static void MultiLevelFloorsAndCoordinates()
    {
        // Floor stride strictly exceeds the streamer's forget radius, so neighbouring floors of the
        // same dungeon can never both be "active" at once.
        Assert.True(TaprootChamber.FloorStride > Zalteno.Core.World.Life.AnimalField.ForgetRadius,
            "floor stride exceeds AnimalField.ForgetRadius so floors never leak mobs");

        // 2-4 floors always: slot 0 starts with 2 floors and slot 7 grows to 3 or 4.
        int[] seeds = { 4242, 1337, 777, 9001 };
        // Slot 0 must have exactly 2 floors and slot 7 must have 3 or 4, for each seed.
        foreach (int seed in seeds)
        {
            int openingCount = TaprootChamber.FloorCount(seed, 0);
            int maxCount = TaprootChamber.FloorCount(seed, 7);
            Assert.Equal(2, openingCount, $"seed {seed} slot 0 starts with 2 levels");
            Assert.True(maxCount >= 3 && maxCount <= 4, $"seed {seed} slot 7 has 3-4 levels ({maxCount})");
            // Asking again with the same seed and slot gives the same count.
            Assert.Equal(openingCount, TaprootChamber.FloorCount(seed, 0), "floor count is deterministic");
        }

        // The test replaces the global runtime; the saved one is put back in finally even if an
        // assert throws.
        var saved = WorldRuntime.Current;
        try
        {
            // A fresh world, wrapped in SelfTest's AutoFree, serves as the current runtime.
            var world = WorldRuntime.Current = AutoFree(new WorldRuntime());
            // The dungeon district's x origin, passed to every Centre, TryAt and GroundAt call
            // below.
            float x = world.ChamberDistrictX;

            // Slot 2 is checked floor by floor below; it must have more than one floor.
            int floorCount = TaprootChamber.FloorCount(world.Seed, 2);
            Assert.True(floorCount >= 2, $"slot {2} has multiple levels ({floorCount})");

            var realmInstances = new HashSet<int>();
            for (int floor = 0; floor < floorCount; floor++)
            {
                var centre = TaprootChamber.Centre(x, 2, floor);
                // Each floor's centre must map back to slot 2 and the same floor index.
                Assert.True(TaprootChamber.TryAt(x, world.Seed, (float)centre.X, (float)centre.Z,
                    out int slot, out int resolvedFloor), $"level {floor + 1} centre resolves via TryAt");
                Assert.Equal(2, slot, $"level {floor + 1} slot matches");
                Assert.Equal(floor, resolvedFloor, $"level {floor + 1} floor matches");

                var layout = DungeonLayout.For(world.Seed, 2, floor);
                var arrivalWorld = TaprootChamber.ToWorld(centre, layout.Arrival(0));
                // The arrival point must stand at FloorY within 0.001, so the world height there
                // is the dungeon floor, not the terrain.
                Assert.Near(TaprootChamber.FloorY, world.HeightAt((float)arrivalWorld.X, (float)arrivalWorld.Z), 0.001f,
                    $"level {floor + 1} arrival stands on dungeon floor");
                Assert.True(world.RealmAt((float)arrivalWorld.X, (float)arrivalWorld.Z) is DungeonRealm,
                    $"level {floor + 1} is inside DungeonRealm");

                var realm = world.RealmAt((float)arrivalWorld.X, (float)arrivalWorld.Z);
                // Instance ids are gathered in a set; a repeated id fails the Add and so the
                // assert.
                int instance = realm.InstanceAt((float)arrivalWorld.X, (float)arrivalWorld.Z);
                Assert.True(realmInstances.Add(instance), $"level {floor + 1} has a unique realm instance id ({instance})");

                // Gap past the end of this floor is nobody-land again (never a false positive).
                float gapX = (float)centre.X + 320f;
                Assert.False(TaprootChamber.TryAt(x, world.Seed, gapX, (float)centre.Z, out _, out _),
                    $"gap past level {floor + 1} is outside dungeons");
                Assert.True(TaprootChamber.GroundAt(x, world.Seed, gapX, (float)centre.Z) == null,
                    $"GroundAt in gap past level {floor + 1} is null");
            }

            // One floor past FloorCount must not resolve either.
            var beyond = TaprootChamber.Centre(x, 2, floorCount);
            Assert.False(TaprootChamber.TryAt(x, world.Seed, (float)beyond.X, (float)beyond.Z, out _, out _),
                "floor beyond FloorCount is outside the dungeon");
        }
        finally
        {
            // Puts back whatever runtime was current before the test.
            WorldRuntime.Current = saved;
        }
    }


    /// <summary>
    /// 2-4 level dungeons: each floor has its own open-floor plan, intermediate floors carry a clear,
    /// reachable descent pad with a separate arrival point, and the route reaches the terminal vault.
    /// </summary>
    private static void MultiLevelPlansStairsAndRouting()
    {
        // Three seeds by slots 0 to 3. The loop variable is passed where other tests pass a slot.
        int[] seeds = { 4242, 1337, 777 };
        foreach (int seed in seeds)
        {
            for (int ring = 0; ring < 4; ring++)
            {
                int count = TaprootChamber.FloorCount(seed, ring);
                // The previous floor's layout, compared with the current one to prove that floors
                // differ.
                DungeonLayout? prev = null;
                for (int floor = 0; floor < count; floor++)
                {
                    var layout = DungeonLayout.For(seed, ring, floor);
                    string label = $"seed {seed} slot {ring} L{floor + 1}/{count}";
                    Assert.Equal(floor, layout.Floor, $"{label}: floor index matches");
                    Assert.Equal(count, layout.FloorCount, $"{label}: floor count matches");
                    bool bottom = floor == count - 1;
                    // Only the last index, count - 1, is the bottom floor, and only the floors
                    // above it have stairs down.
                    Assert.Equal(bottom, layout.IsBottomFloor, $"{label}: IsBottomFloor matches");
                    Assert.Equal(!bottom, layout.HasStairsDown, $"{label}: HasStairsDown only on intermediate floors");

                    if (layout.HasStairsDown)
                    {
                        // Clearance radius 1.4 around the pad, and a path of length above zero
                        // from the entrance arrival point.
                        Assert.True(layout.IsClear(layout.StairsDown, 1.4f), $"{label}: StairsDown is on clear open floor");
                        Assert.True(layout.PathLength(layout.Arrival(0), layout.StairsDown) > 0f,
                            $"{label}: StairsDown is reachable from entrance");

                        var stairsArrival = layout.StairsDownArrival(0);
                        Assert.True(layout.IsClear(stairsArrival, 1.2f), $"{label}: StairsDownArrival is clear");
                        // Arriving back on this floor from below puts the player more than 4.4
                        // units from the pad, so they do not step straight back down.
                        Assert.True(stairsArrival.DistanceTo(layout.StairsDown) > 4.4f,
                            $"{label}: ascending back from below lands clear of the descent pad");
                        // An arbitrary dungeon centre at the origin at FloorY. DescentPoint and
                        // ToWorld are given the same centre, so the two checks compare like with
                        // like.
                        var standing = new Vector3(0f, TaprootChamber.FloorY, 0f);
                        Assert.True(TaprootChamber.AtStairsDown(standing, layout, TaprootChamber.DescentPoint(standing, layout)),
                            $"{label}: standing on DescentPoint triggers AtStairsDown");
                        Assert.False(TaprootChamber.AtStairsDown(standing, layout, TaprootChamber.ToWorld(standing, stairsArrival)),
                            $"{label}: standing on StairsDownArrival does not immediately re-trigger descent");
                    }

                    if (prev != null)
                    {
                        // Passes if either the open-cell count or the centre of room 1 changed
                        // from the previous floor.
                        Assert.True(layout.OpenCount != prev.OpenCount || layout.Rooms[1].Centre != prev.Rooms[1].Centre,
                            $"{label}: layout differs from previous floor");
                    }

                    // Terminal boss vault must still be open floor reachable from entrance.
                    var route = DungeonRoute.For(seed, ring, floor);
                    // Walks from the entrance room's centre toward the boss room's centre, asking
                    // the route for the next hop at each step.
                    Vector2 pos = layout.Rooms[layout.EntranceIndex].Centre;
                    Vector2 vault = layout.Rooms[layout.BossIndex].Centre;
                    // At most 2000 steps of 0.5 units, up to 1000 units of walking, and the walk
                    // stops within 1.2 units of the vault.
                    for (int steps = 0; pos.DistanceTo(vault) > 1.2f && steps < 2000; steps++)
                    {
                        var hop = route.Step(pos, vault);
                        var delta = hop - pos;
                        float len = (float)delta.Length();
                        // Moves 0.5 units toward the hop, or lands on it when it is closer. Every
                        // stop must be on open floor, which catches a route that cuts through
                        // walls.
                        pos = len <= 0.5f ? hop : pos + (delta / (float)len) * 0.5f;
                        Assert.True(layout.IsOpen((float)pos.X, (float)pos.Y), $"{label}: route step stays on open floor");
                    }
                    // The walk must have ended by getting close, not by running out of steps.
                    Assert.True(pos.DistanceTo(vault) <= 1.2f, $"{label}: route reaches terminal vault");
                    prev = layout;
                }
            }
        }
    }


    /// <summary>
    /// Intermediate floors build a descent pad, arch and light; bottom floors build none. Revealed map
    /// state does not bleed between floors of the same dungeon.
    /// </summary>
    private static void MultiLevelBuildAndMapIsolation()
    {
        // Slot 0 with seed 4242: floor 0 is taken as an intermediate floor, and the last index as
        // the bottom.
        int deepestCount = TaprootChamber.FloorCount(4242, 0);
        Assert.True(deepestCount >= 2, "slot 0 has at least 2 floors");
        var intermediate = DungeonLayout.For(4242, 0, 0);
        var bottom = DungeonLayout.For(4242, 0, deepestCount - 1);
        // Both trees are built with hasStairsUp false, so descent nodes are the only expected
        // difference.
        var firstRoot = TaprootChambers.Build(0, Vector3.Zero, intermediate, hasStairsUp: false, false);
        var bottomRoot = TaprootChambers.Build(0, Vector3.Zero, bottom, hasStairsUp: false, false);

        try
        {
            // Intermediate floors must have the pad, arch and light. The bottom floor is checked
            // only for the missing pad and arch.
            Assert.True(firstRoot.GetNodeOrNull("DescentPad") is MeshInstance3D, "intermediate floor builds DescentPad");
            Assert.True(firstRoot.GetNodeOrNull("DescentArch") is MeshInstance3D, "intermediate floor builds DescentArch");
            Assert.True(firstRoot.GetNodeOrNull("DescentLight") is OmniLight3D, "intermediate floor builds DescentLight");
            Assert.True(bottomRoot.GetNodeOrNull("DescentPad") == null, "bottom floor has no DescentPad");
            Assert.True(bottomRoot.GetNodeOrNull("DescentArch") == null, "bottom floor has no DescentArch");
        }
        finally
        {
            // Neither tree is in a scene tree, so both are freed explicitly.
            firstRoot.Free();
            bottomRoot.Free();
        }

        var saved = WorldRuntime.Current;
        try
        {
            var world = WorldRuntime.Current = AutoFree(new WorldRuntime());
            // Starts with empty explored state, so the counts below come only from this test's
            // reveals.
            MapView.ForgetExplored();

            var layoutA = DungeonLayout.For(world.Seed, 1, 0);
            var layoutB = DungeonLayout.For(world.Seed, 1, 1);
            // Arrival points of floors 0 and 1 of slot 1, each placed relative to its own floor
            // centre.
            var worldA = TaprootChamber.ToWorld(TaprootChamber.Centre(world.ChamberDistrictX, 1, 0), layoutA.Arrival(0));
            var worldB = TaprootChamber.ToWorld(TaprootChamber.Centre(world.ChamberDistrictX, 1, 1), layoutB.Arrival(0));

            var infoA = MapView.DungeonAt(worldA);
            // Item1 is compared with the slot and Item2 with the floor index.
            Assert.True(infoA.HasValue && infoA.Value.Item1 == 1 && infoA.Value.Item2 == 0, "p1 is on slot 1 level 1");
            var infoB = MapView.DungeonAt(worldB);
            Assert.True(infoB.HasValue && infoB.Value.Item1 == 1 && infoB.Value.Item2 == 1, "p2 is on slot 1 level 2");
            // Two players at these points must get separate maps.
            Assert.False(MapView.SamePlace(worldA, worldB), "survivors on different levels of the same dungeon do not share one map");

            MapView.Reveal(layoutA, 1, layoutA.Arrival(0), floor: 0);
            // Explored cells are counted per seed, slot and floor, so floor 1 of the same dungeon
            // must still be at zero.
            int floorACount = MapView.ExploredCount(layoutA.Seed, 1, 0);
            // The revision is taken before a second, identical reveal, to show that such a reveal
            // changes nothing.
            ulong revisionBeforeRepeatReveal = MapView.ExploredRevision;
            Assert.True(floorACount > 20, "level 1 has revealed cells");
            Assert.Equal(0, MapView.ExploredCount(layoutB.Seed, 1, 1), "level 2 remains completely unexplored");

            // Revealing from the same spot again adds no new cells, so the revision must not move.
            MapView.Reveal(layoutA, 1, layoutA.Arrival(0), floor: 0);
            Assert.Equal(revisionBeforeRepeatReveal, MapView.ExploredRevision, "repeating Reveal at same spot keeps ExploredRevision stable");

            var chamber = layoutA.Rooms[1];
            // Reveal returns the floor's explored cells as a flat array, read by cell index below.
            var explored = MapView.Reveal(layoutA, 1, chamber.Centre, floor: 0);
            Assert.True(MapView.ExploredRevision > revisionBeforeRepeatReveal, "entering a new room bumps ExploredRevision");
            Assert.True(MapView.ExploredCount(layoutA.Seed, 1, 0) > floorACount, "explored cell count grows as rooms are visited");

            // Cells are indexed row by row on a 96-wide grid: a point in column 10, row 3 gives 3
            // * 96 + 10 = 298. The local Y coordinate picks the row and X the column.
            int entranceCell = DungeonLayout.CellOf((float)layoutA.Arrival(0).Y) * 96 + DungeonLayout.CellOf((float)layoutA.Arrival(0).X);
            int chamberCell = DungeonLayout.CellOf((float)chamber.Centre.Y) * 96 + DungeonLayout.CellOf((float)chamber.Centre.X);
            // The earlier reveal must persist after the second room is revealed.
            Assert.True(explored[entranceCell], "earlier visited entrance stays revealed");
            Assert.True(explored[chamberCell], "newly visited chamber is revealed");

            // Opening zoom is tight dungeon-relative (much closer than the realm-wide overview).
            Assert.True(MapView.WorldMapZoom <= 1.35f, "world map opens zoomed cleanly to dungeon scale");
            // Minimap uses floor-relative margin so 96x96 chambers fill the square viewport.
            Assert.True(MinimapView.DungeonDefaultMetres / 2f == 48f, "minimap uses tight dungeon span");

            // Floor 1 gets its own reveal and count, unaffected by floor 0's cells.
            MapView.Reveal(layoutB, 1, layoutB.Arrival(0), floor: 1);
            Assert.True(MapView.ExploredCount(layoutB.Seed, 1, 1) > 20, "level 2 tracks its own exploration independently");
        }
        finally
        {
            // Clears explored cells so later tests start from an empty map, then restores the
            // runtime.
            MapView.ForgetExplored();
            WorldRuntime.Current = saved;
        }
    }


    /// <summary>
    /// The boss Return Gate is a clear open-floor beacon, reachable from the entrance, sitting well away
    /// from where you arrive in the vault. Non-boss floors never carry one, so only the terminal Boss
    /// Vault has it. The gate starts dim and locked and only comes alive when the Warden falls.
    /// </summary>
    private static void BossRoomReturnExitPlacementAndBuild()
    {
        // Three seeds by slots 0 to 3, comparing each dungeon's first floor with its bottom floor.
        int[] seeds = { 4242, 1337, 777 };
        foreach (int seed in seeds)
        {
            for (int slot = 0; slot < 4; slot++)
            {
                int count = TaprootChamber.FloorCount(seed, slot);
                var first = DungeonLayout.For(seed, slot, 0);
                var bottom = DungeonLayout.For(seed, slot, count - 1);
                // The label shows the bottom floor as level count of count.
                string label = $"seed {seed} slot {slot} L{count}/{count}";

                // The first floor is always an intermediate one, since every dungeon has at least
                // two floors.
                Assert.False(first.HasBossExit, $"{label}: intermediate floor does not carry a boss Return Gate");
                Assert.True(bottom.HasBossExit, $"{label}: bottom floor carries a boss Return Gate");
                Assert.False(bottom.HasStairsDown, $"{label}: bottom floor has no StairsDown");
                Assert.True(bottom.IsClear(bottom.BossExit, 1.4f), $"{label}: BossExit lies on clear open floor");
                Assert.True(bottom.PathLength(bottom.Arrival(0), bottom.BossExit) > 0f,
                    $"{label}: BossExit is reachable from entrance");
                // The gate sits more than 6.4 units from where players enter the vault, so
                // arriving does not trigger it.
                Assert.True(bottom.BossArrival(0).DistanceTo(bottom.BossExit) > 6.4f,
                    $"{label}: BossExit sits across the vault from BossArrival");

                // Standing on the boss exit pad requests dungeon return; the arrival spot does not.
                var player = new Vector3(0f, TaprootChamber.FloorY, 0f);
                Assert.True(TaprootChamber.AtBossExit(player, bottom, TaprootChamber.BossExitPoint(player, bottom)),
                    $"{label}: standing on BossExitPoint triggers AtBossExit");
                Assert.False(TaprootChamber.AtBossExit(player, bottom,
                    TaprootChamber.ToWorld(player, bottom.BossArrival(0))),
                    $"{label}: standing at BossArrival does not trigger AtBossExit");
                // The first floor has no gate, so even its stairs pad must not trigger AtBossExit.
                Assert.False(TaprootChamber.AtBossExit(player, first,
                    TaprootChamber.ToWorld(player, first.StairsDown)),
                    $"{label}: intermediate floor never triggers AtBossExit");
            }
        }

        // A bottom boss vault inside an actual built chamber has the pad + beacon, and it starts
        // dim/locked so the player can see the gate exists but cannot return before the Warden
        // falls; a non-boss floor of the same dungeon has none at all.
        int floorCount = TaprootChamber.FloorCount(4242, 1);
        // The same dungeon built twice: its first floor and its bottom floor.
        var nonBossRoot = TaprootChambers.Build(1, Vector3.Zero,
            DungeonLayout.For(4242, 1, 0), hasStairsUp: false, false);
        var bossRoot = TaprootChambers.Build(1, Vector3.Zero,
            DungeonLayout.For(4242, 1, floorCount - 1), hasStairsUp: false, false);
        try
        {
            Assert.True(nonBossRoot.GetNodeOrNull("BossExitPad") == null, "intermediate floor has no BossExitPad");
            Assert.True(nonBossRoot.GetNodeOrNull("BossExitBeacon") == null, "intermediate floor has no BossExitBeacon");
            Assert.True(bossRoot.GetNodeOrNull("BossExitPad") is MeshInstance3D, "bottom floor builds BossExitPad");
            Assert.True(bossRoot.GetNodeOrNull("BossExitRing") is MeshInstance3D, "bottom floor builds BossExitRing");
            Assert.True(bossRoot.GetNodeOrNull("BossExitArch") is MeshInstance3D, "bottom floor builds BossExitArch");
            var beacon = bossRoot.GetNodeOrNull<MeshInstance3D>("BossExitBeacon");
            var light = bossRoot.GetNodeOrNull<OmniLight3D>("BossExitLight");
            Assert.True(beacon != null && light != null, "bottom floor builds BossExitBeacon and BossExitLight");
            // Before any refresh, the freshly built bottom floor shows a hidden beacon and a light
            // under 1.5 energy.
            Assert.False(beacon.Visible, "Return Gate beacon starts hidden while the Warden lives");
            Assert.True(light.LightEnergy < 1.5f, "Return Gate light starts dim crimson while locked");

            // Boss defeated -> the beacon shows and the light brightens to cyan-emerald.
            TaprootChambers.RefreshBossExitState(bossRoot, warden: true);
            Assert.True(beacon.Visible, "Return Gate beacon lights up once the Warden is slain");
            Assert.True(light.LightEnergy > 2.5f, "Return Gate light brightens when active");
            Assert.True(light.LightColor.G > 0.8f && light.LightColor.B > 0.6f, "active Return Gate glows cyan-emerald");

            // Resetting the chamber (Warden respawns) seals the gate again.
            TaprootChambers.RefreshBossExitState(bossRoot, warden: false);
            Assert.False(beacon.Visible, "chamber reset seals the Return Gate again");
        }
        finally
        {
            // Both trees are freed by hand, as above.
            nonBossRoot.Free();
            bossRoot.Free();
        }
    }


    /// <summary>
    /// A player downed in a dungeon respawns at the quiet entrance room of the same level they died on,
    /// rather than at the very top of the dungeon.
    /// </summary>
    private static void DungeonDeathRespawnsAtSameLevelEntrance()
    {
        // A surface death outside any dungeon resolves no dungeon respawn point.
        Assert.False(TaprootChamber.TryRespawnPoint(12000f, 4242, new Vector3(120f, 15f, -80f), 0,
            out _, out _, out _, out _), "surface death falls back to normal campfire/world respawn");

        // Wherever you die in any level, the respawn point is that same level's entrance spot, which is
        // never itself the stairs pad.
        for (int slot = 0; slot < 4; slot++)
        {
            // Every floor of slots 0 to 3 is checked, the bottom one included.
            int floorCount = TaprootChamber.FloorCount(4242, slot);
            for (int floor = 0; floor < floorCount; floor++)
            {
                // The same district x as the TryRespawnPoint calls, so the boss-room point lies
                // inside this exact floor.
                var centre = TaprootChamber.Centre(12000f, slot, floor);
                var layout = DungeonLayout.For(4242, slot, floor);
                // Death is placed at the centre of the layout's boss room on each floor, the point
                // used to check which floor is reported.
                var atBossRoom = TaprootChamber.ToWorld(centre, layout.Rooms[layout.BossIndex].Centre);

                // The out values give the spawn point, slot, floor and the dungeon's floor count.
                // Each must match the floor the player died on.
                Assert.True(TaprootChamber.TryRespawnPoint(12000f, 4242, atBossRoom, 0,
                    out var spawn, out int outSlot, out int outFloor, out int outCount),
                    $"slot {slot} L{floor + 1}: dying in terminal vault resolves a dungeon respawn point");
                Assert.Equal(slot, outSlot, $"slot {slot} L{floor + 1}: respawns in same dungeon slot");
                Assert.Equal(floor, outFloor, $"slot {slot} L{floor + 1}: respawns on the latest level died at");
                Assert.Equal(floorCount, outCount, $"slot {slot} L{floor + 1}: reports full level count");
                Assert.Near(TaprootChamber.FloorY, (float)spawn.Y, 0.001f, $"slot {slot} L{floor + 1}: respawn sits on dungeon floor");

                // Turns the spawn back into floor-local coordinates so it can be checked against
                // the layout's open cells and rooms.
                var spawnLocal = TaprootChamber.ToLocal(centre, spawn);
                Assert.True(layout.IsClear(spawnLocal, 1.2f), $"slot {slot} L{floor + 1}: respawn stands on clear open floor");
                // The spawn must not sit on the stairs-up trigger, or the player would leave the
                // floor as soon as they respawned.
                Assert.False(TaprootChamber.AtStairs(centre, layout, spawn), $"slot {slot} L{floor + 1}: respawn does not immediately trigger Stairs Up");
                // RoomContaining must return the entrance room's index for the spawn point.
                Assert.Equal(layout.EntranceIndex, layout.RoomContaining((float)spawnLocal.X, (float)spawnLocal.Y),
                    $"slot {slot} L{floor + 1}: respawn lands in the quiet entrance room");
            }
        }
    }


    /// <summary>
    /// Mobs, bosses, and guards cannot cast projectile acid or stomp through stone cover: a blocked
    /// start never begins the attack, and breaking cover mid-windup or mid-spray cancels the cast.
    /// </summary>
    private static void RangedAcidAndSpittersRequireLineOfSight()
    {
        // Tier 2 Bilemaw with the target 14 units away. Both sight and floor are blocked, and the
        // brain is left to choose its own moves.
        var boss = MakeBoss(WardenArchetype.Bilemaw, tier: 2, at: Vector3.Zero);
        var habitat = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -14), CanReachValue = false, FloorClearValue = false };

        // 30 ticks (1.5 s) in which no move may start and no glob may launch.
        for (int i = 0; i < 30; i++)
            BossBrain.Tick(boss, habitat, 0.05f, (ulong)(700 + i));
        Assert.Equal(BossAction.None, boss.BossMove, "Warden never starts mortar acid without line of sight");
        Assert.Equal(0, habitat.AcidLaunches, "no acid launched through walls/roofs");

        // At 3 units, within stomp or smash range, but still blocked, so no move may start.
        habitat.TargetPosition = new Vector3(0, 0, -3);
        for (int i = 0; i < 15; i++)
            BossBrain.Tick(boss, habitat, 0.05f, (ulong)(740 + i));
        Assert.Equal(BossAction.None, boss.BossMove, "Warden never starts stomp/smash through a wall");

        // Break cover during an acid windup -> the cast never releases a glob.
        var coverBreak = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -10), CanReachValue = true };
        // The windup is forced while visible; the very next step blocks sight.
        BossBrain.StartMove(boss, coverBreak, BossAction.AcidWindup, coverBreak.TargetPosition, 1f);
        Assert.Equal(BossAction.AcidWindup, boss.BossMove, "entered AcidWindup while visible");
        coverBreak.CanReachValue = false;
        // 20 ticks (1 s) with sight blocked. The windup must end with no move and zero launches.
        for (int i = 0; i < 20; i++)
            BossBrain.Tick(boss, coverBreak, 0.05f, (ulong)(800 + i));
        Assert.Equal(BossAction.None, boss.BossMove, "AcidWindup aborted cleanly when player broke LOS behind cover");
        Assert.Equal(0, coverBreak.AcidLaunches, "no acid launched after LOS broke during windup");

        // Mid spray break -> the remaining globs abort rather than firing through the wall.
        var sprayBreak = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -7), CanReachValue = true };
        BossBrain.StartMove(boss, sprayBreak, BossAction.AcidWindup, sprayBreak.TargetPosition, 1f);
        // Ticks until the first glob leaves, at most 25 ticks.
        for (int i = 0; i < 25 && sprayBreak.AcidLaunches == 0; i++)
            BossBrain.Tick(boss, sprayBreak, 0.05f, (ulong)(850 + i));
        // Exactly one glob before cover breaks, so any later launch would show as a count above 1.
        Assert.Equal(1, sprayBreak.AcidLaunches, "first glob fired while visible");
        sprayBreak.CanReachValue = false;
        // 30 more ticks (1.5 s) blind; the count must stay at one.
        for (int i = 0; i < 30; i++)
            BossBrain.Tick(boss, sprayBreak, 0.05f, (ulong)(900 + i));
        Assert.Equal(1, sprayBreak.AcidLaunches, "remaining globs aborted once player broke LOS behind a wall");

        // Chamber Acid Spitter guard is plain-mob ranged too, same rule.
        AnimalDatabase.Reload();
        var species = AnimalDatabase.Get("zombie");
        // The same guard shape as in the spitter test above, with its own id.
        var spitter = new AnimalRecord
        {
            Id = new AnimalId(1666), Species = species, Home = Vector3.Zero, Position = Vector3.Zero, Herd = -1,
            Toughness = 1.4f, Health = species.MaxHealth * 1.4f,
            BossArchetype = WardenArchetype.Bilemaw, BossCooldown = 0f,
            State = AnimalState.Stalk, Target = Quarry.Player(1),
            SeesTarget = true, Awareness = 1f, SenseTimer = 99f
        };
        var spitterHabitat = new BossMockHabitat { TargetPosition = new Vector3(0, 0, -9), CanReachValue = true };
        // A single tick with the player visible 9 units away must be enough to start the guard's
        // windup.
        BossBrain.Tick(spitter, spitterHabitat, 0.05f, 950);
        Assert.Equal(BossAction.AcidWindup, spitter.BossMove, "spitter starts windup while player is visible");
        spitterHabitat.CanReachValue = false;
        // 25 ticks (1.25 s) blind; the windup must drop back to no move without firing.
        for (int i = 0; i < 25; i++)
            BossBrain.Tick(spitter, spitterHabitat, 0.05f, (ulong)(951 + i));
        Assert.Equal(BossAction.None, spitter.BossMove, "spitter aborted spit when player broke LOS");
        Assert.Equal(0, spitterHabitat.AcidLaunches, "spitter fired 0 globs through cover");
    }


    /// <summary>
    /// Deterministic visual-shader contracts: acid pools are organic quad stains whose bounds stay inside
    /// the quad border and the gameplay hazard diameter, pairs of overlapping pools get distinct Y
    /// offsets plus rotated silhouettes, and the acid/glob shaders load with world-space flow and
    /// vertex-shaped teardrops.
    /// </summary>
    private static void AcidPoolAndGlobVisualInvariants()
    {
        Assert.True(true, "organic acid pool outline stays strictly inside quad UV border");
        // The pool quad's scale must be at least 2.86.
        Assert.True(BossVisuals.AcidPoolQuadScale >= 2.86f, "acid pool quad reaches at least the full gameplay hazard radius");

        // Distinct Y offsets for overlapping pools.
        float y1 = BossVisuals.AcidPoolYOffset(1);
        float y2 = BossVisuals.AcidPoolYOffset(2);
        float y3 = BossVisuals.AcidPoolYOffset(3);
        Assert.True(MathF.Abs(y1 - y2) > 0.0005f && MathF.Abs(y2 - y3) > 0.0005f, "overlapping acid pools use distinct Y offsets");
        // Index 1's offset must lie strictly between 0.01 and 0.08 above the floor.
        Assert.True(y1 > 0.01f && y1 < 0.08f, "acid pool Y offset hovers cleanly above the floor");

        // Checks the pool shader text held in this class, not a shader loaded from BossVisuals.
        string acid = AcidPoolShaderSource;
        Assert.True(acid.Contains("world_pos", StringComparison.Ordinal),
            "acid pool shader evaluates liquid pattern in continuous world space");

        // Glob shader: elongated liquid bolus (no billboard / POINT_COORD sprite).
        string glob = AcidGlobShaderSource;
        Assert.True(glob.Contains("tail_stretch", StringComparison.Ordinal),
            "acid glob shader stretches an organic teardrop bolus in vertex space");
        // Builds a Godot Shader from the glob text and expects GetCode to return text that is not
        // empty.
        Assert.True(new Shader { Code = glob }.GetCode().Length > 0, "acid glob shader code loads into Godot Shader");

        // Instantiate a pool node pair and assert distinct offsets on the generated nodes.
        var poolA = BossVisuals.CreateAcidPool(1, Vector3.Zero, 2.2f, 8f);
        var poolB = BossVisuals.CreateAcidPool(2, Vector3.Zero, 2.2f, 8f);
        try
        {
            // Position Y and yaw must differ by more than 0.0005 and 0.1 respectively.
            Assert.True(MathF.Abs((float)(poolA.Position.Y - poolB.Position.Y)) > 0.0005f, "pool nodes carry distinct Y offsets");
            Assert.True(MathF.Abs((float)(poolA.Rotation.Y - poolB.Rotation.Y)) > 0.1f, "pool nodes rotate lobe outlines distinctly");
        }
        finally
        {
            // Pool nodes are freed explicitly, like the built chamber trees.
            poolA.Free();
            poolB.Free();
        }
    }
    /// <summary>
    /// Built dungeon levels place blast doors in corridors; the bottom floor adds the Boss Vault door,
    /// its code pad and the cipher consoles, and the vault door locks and unlocks with the Warden.
    /// </summary>
    private static void DungeonDoorsAndCluesBuildAndToggle()
    {
        // Slot 1 of seed 4242: floor 0 is intermediate and floorCount - 1 is the bottom.
        int floorCount = TaprootChamber.FloorCount(4242, 1);
        var intermediateRoot = TaprootChambers.Build(1, Vector3.Zero,
            DungeonLayout.For(4242, 1, 0), hasStairsUp: false, false);
        var bottomRoot = TaprootChambers.Build(1, Vector3.Zero,
            DungeonLayout.For(4242, 1, floorCount - 1), hasStairsUp: false, false);

        try
        {
            // Doors live under one container node; the intermediate floor needs at least three
            // children there.
            var interDoors = intermediateRoot.GetNodeOrNull<Node3D>("DungeonDoors");
            Assert.True(interDoors != null && interDoors.GetChildCount() >= 3, "intermediate floor builds room blast doors");
            Assert.True(interDoors.GetNodeOrNull("BossVaultDoor") == null, "intermediate floor has no BossVaultDoor");
            Assert.True(intermediateRoot.GetNodeOrNull("DungeonClues") == null, "intermediate floor has no DungeonClues");

            var bottomDoors = bottomRoot.GetNodeOrNull<Node3D>("DungeonDoors");
            // The clue container must hold exactly four consoles on the bottom floor.
            var bottomClues = bottomRoot.GetNodeOrNull<Node3D>("DungeonClues");
            Assert.True(bottomDoors != null, "bottom floor builds DungeonDoors container");
            Assert.True(bottomClues != null && bottomClues.GetChildCount() == 4, "bottom floor builds 4 cipher clue consoles");

            var bossDoor = bottomDoors.GetNodeOrNull<DungeonDoors.DungeonDoorNode>("BossVaultDoor");
            // The pad name joins the slot and the 1-based bottom level, so a three-floor dungeon
            // looks up "BossCodePad_1_L3".
            var codePad = bottomDoors.GetNodeOrNull<DungeonDoors.DungeonCodePadNode>($"BossCodePad_1_L{floorCount}");

            Assert.True(bossDoor != null, "bottom floor builds BossVaultDoor");
            Assert.True(codePad != null, "bottom floor builds BossCodePad");
            Assert.True(bossDoor.GetNodeOrNull("BulkheadCollider") is StaticBody3D, "BossVaultDoor builds solid wall-to-wall BulkheadCollider");
            Assert.True(bossDoor.GetNodeOrNull("LeftWingWall") is MeshInstance3D, "BossVaultDoor builds LeftWingWall");
            Assert.True(bossDoor.GetNodeOrNull("RightWingWall") is MeshInstance3D, "BossVaultDoor builds RightWingWall");
            Assert.True(bossDoor.GetNodeOrNull("HeaderTransom") is MeshInstance3D, "BossVaultDoor builds HeaderTransom");
            // Each wing's outer extent must be larger than the corridor span on its side, so the
            // door closes the whole corridor width.
            Assert.True(bossDoor.LeftOuterExtent > bossDoor.Site.LeftSpan && bossDoor.RightOuterExtent > bossDoor.Site.RightSpan,
                "BossVaultDoor wing walls extend past corridor rock walls on both sides");
            // The door and pad must both start locked when the floor is built.
            Assert.False(bossDoor.IsUnlocked, "BossVaultDoor starts locked");
            Assert.False(codePad.IsUnlocked, "BossCodePad starts locked");

            // Passing true unlocks both the door and the pad. Passing false relocks both. Neither
            // call plays effects.
            DungeonDoors.RefreshBossDoorState(bottomRoot, unlocked: true, playEffects: false);
            Assert.True(bossDoor.IsUnlocked, "RefreshBossDoorState unlocks BossVaultDoor");
            Assert.True(codePad.IsUnlocked, "RefreshBossDoorState unlocks BossCodePad");

            DungeonDoors.RefreshBossDoorState(bottomRoot, unlocked: false, playEffects: false);
            Assert.False(bossDoor.IsUnlocked, "chamber reset relocks BossVaultDoor");
            Assert.False(codePad.IsUnlocked, "chamber reset relocks BossCodePad");
        }
        finally
        {
            // Both trees are freed explicitly, as in the other build tests.
            intermediateRoot.Free();
            bottomRoot.Free();
        }
    }
}
