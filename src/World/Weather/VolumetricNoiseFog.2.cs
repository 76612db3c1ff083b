/*
 * Builds and animates Godot fog volumes that follow an observer: one wide box, one thin box kept a
 * few units above the terrain, and a configurable number of ellipsoid banks circling the observer.
 * InitializeFogVolumes creates every volume hidden, at zero density and with its own seeded 3D
 * noise density map, and runs only once whether reached from _Ready or from Update. Update is
 * meant to run every frame. It shows or hides the node and all volumes together, advances a shared
 * time accumulator, and derives a slow pulse, densities, albedo and emission from that time. It
 * places each volume at the observer's X and Z and at terrain height from WorldRuntime, or at the
 * observer's own height when no runtime exists.
 */
using System;
using Godot;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// A true part-in-pieces volumetric fog mass with a designated dense <b>ground shroud</b> (creeping mist).
/// Uses a wide base volume plus a tight, low-bay volume hovering right above the terrain that owns the valleys
/// and foot level; remaining fog banks drift as drifting fog banks rather than high clouds. Optimised
/// for steady performance. A slow pulse keeps the mass alive.
/// </summary>
public sealed partial class VolumetricNoiseFog : Node3D
{
    public const string NodeName = "VolumetricNoiseFog";

    [Export] public bool FogEnabled { get; set; } = true;
    /// <summary>
    /// Used for both the wide volume and, multiplied by 1.55, the ground shroud.
    /// </summary>
    [Export(PropertyHint.Range, "0,5,0.05")] public float BaseDensity { get; set; } = 1.35f;
    [Export(PropertyHint.Range, "0,5,0.05")] public float BankDensity { get; set; } = 1.8f;
    /// <summary>
    /// Size is applied only at initialisation, but Update reads Y every frame to place the wide
    /// box, so a later change moves the box without resizing it.
    /// </summary>
    [Export] public Vector3 WideVolumeSize { get; set; } = new Vector3(320, 60, 320);
    /// <summary>
    /// Read only by InitializeFogVolumes, and the _initialized guard never resets, so changes after
    /// the first run have no effect.
    /// </summary>
    [Export(PropertyHint.Range, "1,12,1")] public int NumBanks { get; set; } = 7;
    /// <summary>
    /// Extra multiplier applied to every density in Update, including the banks.
    /// </summary>
    public float DensityScale { get; set; } = 1.0f;

    private FogVolume? _wideVolume;
    private FogMaterial? _wideMaterial;
    private NoiseTexture3D? _wideNoiseTexture;

    private FogVolume? _groundShroudVolume;
    private FogMaterial? _groundShroudMaterial;
    private NoiseTexture3D? _groundShroudNoiseTexture;

    private FogBank[]? _banks;
    /// <summary>
    /// Advances only while fog is visible, because Update returns before adding delta, so all
    /// pulses and orbits freeze while the fog is hidden.
    /// </summary>
    private double _timeAccumulator;
    private bool _initialized;

    /// <summary>
    /// Per-bank handles plus orbit parameters fixed at initialisation, which Update reads every
    /// frame.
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

    public void InitializeFogVolumes()
    {
        // Keeps repeated calls from _Ready and Update from adding duplicate child volumes.
        if (_initialized) return;

        // 1. Wide Volumetric Fog Volume (low seamless density map, simple/cheap modal noise)
        var wideNoiseModel = new FastNoiseLite
        {
            Seed = 4096,
            NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
            Frequency = 0.016f,
            FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
            FractalOctaves = 3,
            FractalGain = 0.5f,
            FractalLacunarity = 2.0f
        };

        _wideNoiseTexture = new NoiseTexture3D
        {
            Width = 48,
            Height = 48,
            Depth = 48,
            Seamless = true,
            Noise = wideNoiseModel
        };

        _wideMaterial = new FogMaterial
        {
            Density = 0f,
            Albedo = new Color(0.68f, 0.65f, 0.78f, 1f),
            Emission = new Color(0.012f, 0.016f, 0.028f, 1f),
            HeightFalloff = 0.2f,
            EdgeFade = 0.25f,
            DensityTexture = _wideNoiseTexture
        };

        // Every volume starts hidden at Density 0, so nothing renders until Update sets real
        // values.
        _wideVolume = new FogVolume
        {
            Name = "WideAtmosphericFogVolume",
            Shape = RenderingServer.FogVolumeShape.Box,
            Size = WideVolumeSize,
            Material = _wideMaterial,
            Visible = false
        };
        AddChild(_wideVolume);

        // 1b. Ground Creeping Shroud Volume (Localized low-lying mist hugging the terrain surface)
        var shroudNoiseModel = new FastNoiseLite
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
            Noise = shroudNoiseModel
        };

        _groundShroudMaterial = new FogMaterial
        {
            Density = 0f,
            Albedo = new Color(0.65f, 0.62f, 0.76f, 1f),
            Emission = new Color(0.016f, 0.020f, 0.035f, 1f),
            HeightFalloff = 0.45f,
            EdgeFade = 0.30f,
            DensityTexture = _groundShroudNoiseTexture
        };

        // At 16 units tall, centred at ground plus 4 by Update, the box spans roughly 4 below to
        // 12 above the sampled terrain.
        _groundShroudVolume = new FogVolume
        {
            Name = "GroundCreepingShroudVolume",
            Shape = RenderingServer.FogVolumeShape.Box,
            Size = new Vector3(340, 16, 340), // Tight vertical size gives a designated fog barrier hugging the land
            Material = _groundShroudMaterial,
            Visible = false
        };
        AddChild(_groundShroudVolume);

        // 2. Drifting Fog Banks
        int cnt = Math.Max(1, NumBanks);
        // cnt is at least 1, so NumBanks of 0 or less still yields one bank.
        _banks = new FogBank[cnt];

        for (int i = 0; i < cnt; i++)
        {
            int seed = 7719 + i * 1337;
            // Each bank gets a distinct seed and a finer noise, e.g. i=6 gives seed 15741 and
            // frequency 0.038.
            float freq = 0.020f + i * 0.003f;

            var noiseModel = new FastNoiseLite
            {
                Seed = seed,
                NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
                Frequency = freq,
                FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
                FractalOctaves = 3,
                FractalGain = 0.55f,
                FractalLacunarity = 2.0f
            };

            // Even banks are wide and flat, odd banks narrower and taller: i=0 gives 65×14×55, i=1
            // gives 42×32×42.
            float box_x = i % 2 == 0 ? 65f + i * 5f : 38f + i * 4f;
            float box_y = i % 2 == 0 ? 14f : 32f;
            float box_z = i % 2 == 0 ? 55f + i * 6f : 38f + i * 4f;

            var noiseTex = new NoiseTexture3D
            {
                Width = 32,
                Height = 32,
                Depth = 32,
                Seamless = true,
                Noise = noiseModel
            };

            var mat = new FogMaterial
            {
                Density = 0f,
                Albedo = new Color(0.66f, 0.64f, 0.78f, 1f),
                Emission = new Color(0.016f, 0.020f, 0.035f, 1f),
                HeightFalloff = 0.32f,
                EdgeFade = 0.35f,
                DensityTexture = noiseTex
            };

            var volume = new FogVolume
            {
                Name = $"DriftingFogBank_{i}",
                Shape = RenderingServer.FogVolumeShape.Ellipsoid,
                Size = new Vector3(box_x, box_y, box_z),
                Material = mat,
                Visible = false
            };
            AddChild(volume);

            // Spreads banks evenly around the circle; with 7 banks they sit about 0.898 rad apart.
            float angleOffset = (float)(i * (System.Math.PI * 2.0 / cnt));
            float orbitRadius = 35f + i * 12f;
            // Cycles through 0.55, 0.9 and 1.25 over i % 3; radius grows 12 per bank, e.g. 35 then
            // 47.
            float driftSpeed = 0.55f + (i % 3) * 0.35f;

            _banks[i] = new FogBank
            {
                Volume = volume,
                Material = mat,
                NoiseTexture = noiseTex,
                DriftSpeed = driftSpeed,
                AngleOffset = angleOffset,
                OrbitRadius = orbitRadius,
                HeightOffset = (i % 2 == 0) ? (box_y * 0.30f) : (box_y * 0.45f)
            };
        }

        // Starting hidden makes the first enabled Update take the show branch and reveal every
        // child volume.
        Visible = false;
        _initialized = true;
    }

    public void Update(float duskFogFactor, Color fogColor, Color tint, Vector3 observerPos, double delta)
    {
        if (!_initialized) InitializeFogVolumes();

        // Below 0.001 the fog counts as off. Hiding runs only when currently visible, so repeated
        // calls skip the per-volume work.
        if (!FogEnabled || duskFogFactor <= 0.001f)
        {
            if (Visible)
            {
                Visible = false;
                if (_wideVolume != null) _wideVolume.Visible = false;
                if (_groundShroudVolume != null) _groundShroudVolume.Visible = false;
                if (_banks != null)
                {
                    foreach (var bank in _banks) bank.Volume.Visible = false;
                }
            }
            return;
        }

        if (!Visible)
        {
            Visible = true;
            if (_wideVolume != null) _wideVolume.Visible = true;
            if (_groundShroudVolume != null) _groundShroudVolume.Visible = true;
            if (_banks != null)
            {
                foreach (var bank in _banks) bank.Volume.Visible = true;
            }
        }

        _timeAccumulator += delta;

        // Swings between 0.76 and 1.00 with a period of about 14 seconds.
        float pulse = 0.88f + 0.12f * MathF.Sin((float)_timeAccumulator * 0.45f);
        Color emit = new Color(0.016f, 0.022f, 0.038f, 1f) * (duskFogFactor * pulse);

        Color deepDuskAlbedo = new Color(0.38f, 0.32f, 0.50f, 1f);
        // The weight grows with the dusk factor; at 1 the colour moves 38% toward the deep dusk
        // colour.
        Color mixedFogColor = (fogColor * tint).Lerp(deepDuskAlbedo, 0.38f * duskFogFactor);

        // Estimate ground height directly for terrain alignment
        float groundH = WorldRuntime.Current?.Surface.Height(observerPos.X, observerPos.Z) ?? observerPos.Y;

        // Update Wide Base Volume
        if (_wideVolume != null && _wideMaterial != null)
        {
            _wideMaterial.Density = BaseDensity * duskFogFactor * pulse * DensityScale;
            _wideMaterial.Albedo = mixedFogColor;
            _wideMaterial.Emission = emit;

            // Caps the box centre at 12 above the observer. With groundH 10 and observer Y 15
            // (defaults), min(10+21, 27) gives 27.
            float targetWideY = Mathf.Min(groundH + WideVolumeSize.Y * 0.35f, observerPos.Y + 12.0f);
            var wideTargetPos = new Vector3(observerPos.X, targetWideY, observerPos.Z);

            // GlobalPosition needs the node in the scene tree; otherwise the local Position is set
            // instead.
            if (_wideVolume.IsInsideTree())
                _wideVolume.GlobalPosition = wideTargetPos;
            else
                _wideVolume.Position = wideTargetPos;
        }

        // Update Ground Shroud Volume
        if (_groundShroudVolume != null && _groundShroudMaterial != null)
        {
            // Unlike the other volumes, this density has no pulse; at full dusk with defaults it
            // is 1.35 × 1.55 ≈ 2.09.
            _groundShroudMaterial.Density = BaseDensity * 1.55f * duskFogFactor * DensityScale;
            _groundShroudMaterial.Albedo = mixedFogColor;
            _groundShroudMaterial.Emission = emit * 1.25f;

            // Hugs tightly 4 units above local terrain surface
            float targetShroudY = groundH + 4f;
            var shroudTargetPos = new Vector3(observerPos.X, targetShroudY, observerPos.Z);

            if (_groundShroudVolume.IsInsideTree())
                _groundShroudVolume.GlobalPosition = shroudTargetPos;
            else
                _groundShroudVolume.Position = shroudTargetPos;
        }

        // Update Drifting Fog Banks
        if (_banks != null)
        {
            // With no WeatherManager the angle stays 0, so drift runs along +X.
            float angleRad = 0f;

            if (WeatherManager.Instance is WeatherManager wm)
            {
                angleRad = wm.WindAngleDegrees * (MathF.PI / 180f);
            }

            Vector2 windDir = new Vector2(MathF.Cos(angleRad), MathF.Sin(angleRad));

            for (int i = 0; i < _banks.Length; i++)
            {
                var bank = _banks[i];
                // Angular speed is 0.04 × DriftSpeed rad/s, e.g. 0.022 rad/s for 0.55, about 286
                // seconds per orbit.
                float angle = bank.AngleOffset + (float)(_timeAccumulator * 0.04f * bank.DriftSpeed);
                // Radius breathes by ±8 units, with the per-bank index shifting the phase.
                float currentOrbitRadius = bank.OrbitRadius + MathF.Sin((float)_timeAccumulator * 0.1f + i) * 8.0f;

                Vector2 orbitOffset = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * currentOrbitRadius;
                // Slides the bank back and forth up to 15 units along the wind direction rather
                // than carrying it steadily downwind.
                Vector2 driftVec = windDir * (float)(MathF.Sin((float)_timeAccumulator * 0.05f + i * 1.5f) * 15.0f);

                float tx = observerPos.X + orbitOffset.X + driftVec.X;
                // The orbit's Vector2.Y maps onto world Z.
                float tz = observerPos.Z + orbitOffset.Y + driftVec.Y;

                // Terrain is sampled under the bank's own spot, not under the observer, so banks
                // follow the slopes they drift over.
                float localTerrainH = WorldRuntime.Current?.Surface.Height(tx, tz) ?? observerPos.Y;
                // Adds a ±1.8 unit bob above the terrain plus the bank's fixed height offset.
                float currentY = localTerrainH + bank.HeightOffset + (MathF.Sin((float)_timeAccumulator * 0.35f + i) * 1.8f);
                var targetPos = new Vector3(tx, currentY, tz);

                if (bank.Volume.IsInsideTree())
                    bank.Volume.GlobalPosition = targetPos;
                else
                    bank.Volume.Position = targetPos;

                // The last factor keeps each bank's density between 90% and 110% of its base, out
                // of phase across banks.
                bank.Material.Density = BankDensity * duskFogFactor * DensityScale * (0.9f + 0.2f * MathF.Sin((float)_timeAccumulator * 0.3f + i));
                bank.Material.Albedo = mixedFogColor;
                bank.Material.Emission = emit;
            }
        }
    }
}
