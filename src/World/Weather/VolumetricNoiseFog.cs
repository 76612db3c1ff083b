/*
 * Builds a set of fog volumes once and then drives them frame by frame: a wide box, a low
 * ground-shroud box, and a ring of ellipsoid banks, each with its own FogMaterial and seeded noise
 * density texture. Within this class, Update is where density, albedo, emission and positions
 * change. It hides everything when fog is disabled or the dusk factor is near zero; otherwise it
 * recenters the volumes on the observer and the terrain height. One shared time accumulator feeds
 * the density pulse, the bank orbits, the wind sway and the bob, so all motion stays phase-linked.
 * Update calls InitializeFogVolumes itself if _Ready has not run yet.
 */
using Godot;
using System;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// Volumetric noise fog: a wide box FogVolume, a low ground shroud and noise-driven
/// rolling ellipsoid banks that orbit the observer. Each volume samples a seeded
/// NoiseTexture3D; density follows the dusk fog factor and a slow pulse.
/// </summary>
public sealed partial class VolumetricNoiseFog : Node3D
{
    public const string NodeName = "VolumetricNoiseFog";

    [Export] public bool FogEnabled { get; set; } = true;
    [Export(PropertyHint.Range, "0,5,0.05")] public float BaseDensity { get; set; } = 0.1f;
    [Export(PropertyHint.Range, "0,5,0.05")] public float BankDensity { get; set; } = 0.15f;
    /// <summary>
    /// Read once at initialization for the box size, and every frame (its Y) to place the box
    /// center.
    /// </summary>
    [Export] public Vector3 WideVolumeSize { get; set; } = new Vector3(320.0f, 60.0f, 320.0f);
    /// <summary>
    /// Read only while the volumes are being built, so later changes do not add or remove banks;
    /// values below 1 still produce one bank.
    /// </summary>
    [Export(PropertyHint.Range, "1,12,1")] public int NumBanks { get; set; } = 7;
    /// <summary>
    /// Not exported; it multiplies every volume's density in Update, so 0 blanks the fog while the
    /// volumes stay visible.
    /// </summary>
    public float DensityScale { get; set; } = 1.0f;

    // Persisted / cached field surface
    private FogVolume? _wideVolume;
    private FogMaterial? _wideMaterial;
    private NoiseTexture3D? _wideNoiseTexture;

    private FogVolume? _groundShroudVolume;
    private FogMaterial? _groundShroudMaterial;
    private NoiseTexture3D? _groundShroudNoiseTexture;

    /// <summary>
    /// Holds null until InitializeFogVolumes assigns it, which is why Update checks it before use.
    /// </summary>
    private FogBank[] _banks = null!;
    /// <summary>
    /// Seconds of visible fog time; it advances only while fog is shown, so pulse, orbits and sway
    /// pause while hidden.
    /// </summary>
    private double _timeAccumulator = 0.0;
    /// <summary>
    /// Keeps a second set of child volumes from being created when both _Ready and Update reach
    /// InitializeFogVolumes.
    /// </summary>
    private bool _initialized = false;

    /// <summary>
    /// Per-bank record of its nodes and the orbit parameters fixed at creation; afterwards only
    /// material values and volume position change.
    /// </summary>
    private sealed class FogBank
    {
        public required FogVolume Volume { get; init; }
        public required FogMaterial Material { get; init; }
        public required NoiseTexture3D NoiseTexture { get; init; }
        public required float DriftSpeed { get; init; }
        public required float AngleOffset { get; init; }
        public required float OrbitRadius { get; init; }
        public required float HeightOffset { get; init; }
    }

    public override void _Ready()
    {
        InitializeFogVolumes();
    }

    /// <summary>
    /// Creates and parents every volume hidden and at zero density, so nothing renders until an
    /// Update with fog active.
    /// </summary>
    public void InitializeFogVolumes()
    {
        if (_initialized) return;

        // 1. Wide atmospheric FogVolume (Size=WideVolumeSize, noise seed 4096)
        FastNoiseLite wideNoise = new FastNoiseLite
        {
            Seed = 4096,
            NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
            Frequency = 0.016f,
            FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
            FractalOctaves = 3,
            FractalGain = 0.5f,
            FractalLacunarity = 2.0f
        };
        // Seamless makes the noise tile, so the density texture repeats across the large box
        // without visible seams.
        _wideNoiseTexture = new NoiseTexture3D
        {
            Width = 48,
            Height = 48,
            Depth = 48,
            Seamless = true,
            Noise = wideNoise
        };
        // Density, Albedo and Emission here are placeholders that the first visible Update
        // overwrites.
        _wideMaterial = new FogMaterial
        {
            Density = 0.0f,
            Albedo = new Color(0.68f, 0.65f, 0.78f),
            Emission = new Color(0.012f, 0.016f, 0.028f),
            HeightFalloff = 0.20f,
            EdgeFade = 0.25f,
            DensityTexture = _wideNoiseTexture
        };
        _wideVolume = new FogVolume
        {
            Name = "WideAtmosphericFogVolume",
            Shape = RenderingServer.FogVolumeShape.Box,
            Size = WideVolumeSize,
            Material = _wideMaterial,
            Visible = false
        };
        AddChild(_wideVolume);

        // 1b. Dense, low-rolling ground shroud with a lower fog center and
        // stronger height falloff.
        FastNoiseLite groundNoise = new FastNoiseLite
        {
            Seed = 8192,
            NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
            Frequency = 0.024f,
            FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
            FractalOctaves = 4,
            FractalGain = 0.52f,
            FractalLacunarity = 2.0f
        };
        _groundShroudNoiseTexture = new NoiseTexture3D
        {
            Width = 48,
            Height = 32,
            Depth = 48,
            Seamless = true,
            Noise = groundNoise
        };
        // HeightFalloff 0.45 against the wide volume's 0.20 thins density faster with height,
        // keeping this layer near the ground.
        _groundShroudMaterial = new FogMaterial
        {
            Density = 0.0f,
            Albedo = new Color(0.65f, 0.62f, 0.76f),
            Emission = new Color(0.016f, 0.020f, 0.035f),
            HeightFalloff = 0.45f,
            EdgeFade = 0.30f,
            DensityTexture = _groundShroudNoiseTexture
        };
        _groundShroudVolume = new FogVolume
        {
            Name = "GroundCreepingShroudVolume",
            Shape = RenderingServer.FogVolumeShape.Box,
            Size = new Vector3(340.0f, 16.0f, 340.0f),
            Material = _groundShroudMaterial,
            Visible = false
        };
        AddChild(_groundShroudVolume);

        // 2. NumBanks rolling drifting FogVolume banks (seeds 7719 + i*1337, drift freqs 0.02 + i*0.003)
        int numBanks = Math.Max(1, NumBanks);
        // NumBanks of zero or below is clamped to one bank before the array is sized.
        _banks = new FogBank[numBanks];

        for (int i = 0; i < numBanks; i++)
        {
            // Seeds step by 1337 (7719, 9056, 10393, …) and frequencies by 0.003, so each bank
            // gets its own pattern and scale.
            int seed = 7719 + i * 1337;
            float freq = 0.02f + i * 0.003f;
            // Speeds repeat every three banks, so banks 0, 3 and 6 share 0.55.
            float driftSpeed = 0.55f + (i % 3) * 0.35f; // 0.55, 0.90, 1.25

            FastNoiseLite noise = new FastNoiseLite
            {
                Seed = seed,
                NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
                Frequency = freq,
                FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
                FractalOctaves = 3,
                FractalGain = 0.55f,
                FractalLacunarity = 2.0f
            };

            NoiseTexture3D noiseTexture = new NoiseTexture3D
            {
                Width = 32,
                Height = 32,
                Depth = 32,
                Seamless = true,
                Noise = noise
            };

            FogMaterial material = new FogMaterial
            {
                Density = 0.0f,
                Albedo = new Color(0.66f, 0.64f, 0.78f),
                Emission = new Color(0.016f, 0.020f, 0.035f),
                HeightFalloff = 0.32f,
                EdgeFade = 0.35f,
                DensityTexture = noiseTexture
            };

            // Even banks are wide and flat, odd banks narrower and taller.
            float size = i % 2 == 0 ? (65.0f + i * 5.0f) : (38.0f + i * 4.0f);
            // Worked sizes: i=0 gives 65 x 14 x 55, i=1 gives 42 x 32 x 42, i=2 gives 75 x 14 x
            // 67.
            float thickness = i % 2 == 0 ? 14.0f : 32.0f;
            float depth = i % 2 == 0 ? (55.0f + i * 6.0f) : (38.0f + i * 4.0f);
            // Spreads start angles evenly around the observer; with 7 banks the step is 2π/7 ≈
            // 0.898 rad.
            float angleOffset = (float)(i * (Math.PI * 2.0 / numBanks));
            // Radii grow by 12 per bank: 35, 47, … up to 107 for i=6, before the ±8 radius swing
            // and the ±15 wind sway in Update.
            float orbitRadius = 35.0f + i * 12.0f;
            // Center lift above the terrain: 4.2 for even banks (14 × 0.30) and 14.4 for odd banks
            // (32 × 0.45).
            float heightOffset = i % 2 == 0 ? (thickness * 0.30f) : (thickness * 0.45f);

            FogVolume volume = new FogVolume
            {
                Name = $"DriftingFogBank_{i}",
                Shape = RenderingServer.FogVolumeShape.Ellipsoid,
                Size = new Vector3(size, thickness, depth),
                Material = material,
                Visible = false
            };
            AddChild(volume);

            _banks[i] = new FogBank
            {
                Volume = volume,
                Material = material,
                NoiseTexture = noiseTexture,
                DriftSpeed = driftSpeed,
                AngleOffset = angleOffset,
                OrbitRadius = orbitRadius,
                HeightOffset = heightOffset
            };
        }

        // Hiding this node means the first Update with fog sees Visible false and turns every
        // volume on.
        Visible = false;
        _initialized = true;
    }

    /// <summary>
    /// Expects delta in seconds each frame; observerPos anchors all volumes, and duskFogFactor
    /// scales density, emission and the albedo blend.
    /// </summary>
    public void Update(float duskFogFactor, Color fogColor, Color tint, Vector3 observerPos, double delta)
    {
        if (!_initialized) InitializeFogVolumes();

        // A factor of 0.001 or less counts as no fog.
        if (!FogEnabled || duskFogFactor <= 0.001f)
        {
            // Children are hidden only on the visible-to-hidden transition, so repeated frames
            // without fog do no extra assignments.
            if (Visible)
            {
                Visible = false;
                if (_wideVolume != null) _wideVolume.Visible = false;
                if (_groundShroudVolume != null) _groundShroudVolume.Visible = false;
                if (_banks != null)
                {
                    foreach (FogBank bank in _banks)
                    {
                        bank.Volume.Visible = false;
                    }
                }
            }
            return;
        }

        // Mirror of the hide branch: children are switched on only when fog first becomes active.
        if (!Visible)
        {
            Visible = true;
            if (_wideVolume != null) _wideVolume.Visible = true;
            if (_groundShroudVolume != null) _groundShroudVolume.Visible = true;
            if (_banks != null)
            {
                foreach (FogBank bank in _banks)
                {
                    bank.Volume.Visible = true;
                }
            }
        }

        // Advance timer
        _timeAccumulator += delta;

        // a = 0.88 + 0.12*Sin(timeAccum*0.45f)
        float a = 0.88f + 0.12f * MathF.Sin((float)_timeAccumulator * 0.45f);

        // Pre-compute dimmed warm glows
        Color warmEmission = new Color(0.040f, 0.050f, 0.075f) * (duskFogFactor * a);
        // The pulse a swings between 0.76 and 1.00 with a period near 14 s (2π/0.45); at factor 1
        // and a = 1 the emission's blue channel is 0.075.
        Color skyConvergence = new Color(0.38f, 0.32f, 0.50f);
        // fogColor and tint multiply per channel, then the result moves toward the fixed violet by
        // 0.38 × factor: 38% at factor 1, 19% at 0.5.
        Color fogAlbedo = (fogColor * tint).Lerp(skyConvergence, 0.38f * duskFogFactor);

        // Get surface height of observer
        float? observerSurfaceH = WorldRuntime.Current?.Surface.Height((float)observerPos.X, (float)observerPos.Z);
        // Without a current WorldRuntime, the observer's own Y stands in for the ground height.
        float surfaceHeight = (float)(observerSurfaceH ?? observerPos.Y);

        // Wide volume: centered over the observer, above terrain but never
        // more than 12 units above the observer.
        if (_wideVolume != null && _wideMaterial != null)
        {
            // Defaults give 0.1 at pulse peak and 0.076 at the trough when the dusk factor is 1.
            _wideMaterial.Density = BaseDensity * duskFogFactor * a * DensityScale;
            _wideMaterial.Albedo = fogAlbedo;
            _wideMaterial.Emission = warmEmission;

            // Example: surface 10 and an observer at 11 give min(10 + 21, 23) = 23; an observer
            // flying at 100 gives min(31, 112) = 31, so the box stays near the ground.
            float wideCenterY = (float)Godot.Mathf.Min(
                surfaceHeight + WideVolumeSize.Y * 0.35f,
                observerPos.Y + 12.0);
            Vector3 wideTargetPos = new Vector3(observerPos.X, wideCenterY, observerPos.Z);

            // GlobalPosition needs the node in the scene tree; before that, the local Position
            // receives the target instead.
            if (_wideVolume.IsInsideTree())
                _wideVolume.GlobalPosition = wideTargetPos;
            else
                _wideVolume.Position = wideTargetPos;
        }

        // Dense creeping shroud: lower center, substantial height falloff above
        // its vertical center, and brighter emission.
        if (_groundShroudVolume != null && _groundShroudMaterial != null)
        {
            // 1.55 × base with no pulse term: 0.155 at defaults and factor 1.
            _groundShroudMaterial.Density = BaseDensity * 1.55f * duskFogFactor * DensityScale;
            _groundShroudMaterial.Albedo = fogAlbedo;
            // Emission is the same warm glow, 25% brighter.
            _groundShroudMaterial.Emission = warmEmission * 1.25f;

            // The 16-unit box centered 4 above the surface spans 4 below it to 12 above it.
            float centerY = surfaceHeight + 4.0f;
            Vector3 shroudTargetPos = new Vector3(observerPos.X, centerY, observerPos.Z);
            if (_groundShroudVolume.IsInsideTree())
                _groundShroudVolume.GlobalPosition = shroudTargetPos;
            else
                _groundShroudVolume.Position = shroudTargetPos;
        }

        // Banks: rotate them independently and give them slight vertical
        // amplitude.
        if (_banks != null)
        {
            // With no WeatherManager instance, the wind angle stays 0, pointing along +X.
            float windAngleRad = 0.0f;
            WeatherManager? mgr = WeatherManager.Instance;
            if (mgr != null)
            {
                windAngleRad = (float)(mgr.WindAngleDegrees * Math.PI / 180.0);
            }

            // windDir.X maps to world X and windDir.Y to world Z below.
            Vector2 windDir = new Vector2(MathF.Cos(windAngleRad), MathF.Sin(windAngleRad));

            for (int i = 0; i < _banks.Length; i++)
            {
                FogBank bank = _banks[i];

                // Advance orbit angle
                float currentAngle = bank.AngleOffset + (float)(_timeAccumulator * 0.04 * bank.DriftSpeed);
                // The angle, computed just above, advances 0.04 × DriftSpeed rad/s: at 0.55 that
                // is 0.022 rad/s, about 286 s per orbit. The radius swings ±8 with phase offset i.
                float currentRadius = bank.OrbitRadius + MathF.Sin((float)_timeAccumulator * 0.10f + i) * 8.0f;

                // Orbital position offset
                Vector2 orbitOffset = new Vector2(MathF.Cos(currentAngle), MathF.Sin(currentAngle)) * currentRadius;

                // Wind lateral modifier offset
                Vector2 windLatShift = windDir * (MathF.Sin((float)_timeAccumulator * 0.05f + i * 1.5f) * 15.0f);

                // Sway moves up to ±15 units along the wind direction, period about 126 s, phase
                // offset 1.5 rad per bank.
                Vector2 relativeOffset = orbitOffset + windLatShift;

                // Offsets are relative to the observer, so the whole ring travels with it.
                float bankX = (float)(observerPos.X + relativeOffset.X);
                float bankZ = (float)(observerPos.Z + relativeOffset.Y);

                // Fog follows the actual terrain, but a little above it so the
                // ground itself does not clip through the volume's lower edge.
                float bankSurface = (float)(WorldRuntime.Current?.Surface.Height(bankX, bankZ) ?? observerPos.Y);
                // The bob is ±1.8 units over about 18 s; the surface is sampled at the bank's own
                // XZ, falling back to the observer's Y.
                float verticalBob = MathF.Sin((float)_timeAccumulator * 0.35f + i) * 1.8f;
                Vector3 bankTargetPos = new Vector3(
                    bankX,
                    bankSurface + bank.HeightOffset + verticalBob,
                    bankZ);

                if (bank.Volume.IsInsideTree())
                    bank.Volume.GlobalPosition = bankTargetPos;
                else
                    bank.Volume.Position = bankTargetPos;

                // Update material
                bank.Material.Density = BankDensity * duskFogFactor * DensityScale * (0.9f + 0.2f * MathF.Sin((float)_timeAccumulator * 0.30f + i));
                // The density set above varies per bank between 0.9 and 1.1 of BankDensity over
                // about 21 s, giving 0.135–0.165 at defaults and factor 1.
                bank.Material.Albedo = fogAlbedo;
                // Banks share albedo and emission with the wide volume; only the shroud's emission
                // is boosted.
                bank.Material.Emission = warmEmission;
            }
        }

    }
}
