using System;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Water;
using Biome = Zalteno.Core.World.Gen.BiomeTable.Biome;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// Air motes carried by the wind: buds, a night-time drift and pollen. How much of each is in the air follows the season, the daylight, the temperature
/// and the weather, and where they show follows a vegetation habitat built from the terrain around the viewer.
/// </summary>
public sealed partial class Precipitation : Node3D
{
    /// <summary>Ripple the water under each leaf that drops from a wet crown (see LeafSplashes): the water system's surface where it has water, else a water volume below.</summary>
    void SplashLeaves(float leafFall, Vector3 carry, double delta)
    {
        // Returning here also keeps RandiRange below from getting the range 0..-1.
        if (_wetCrowns.Count == 0)
        {
            return;
        }
        float rate = 0f;
        for (int i = 0; i < _wetCrowns.Count; i++)
        {
            rate += LeafSplashes.LandingsPerSecond(leafFall, _wetCrowns[i].Item2);
        }
        int ripples = LeafSplashes.Take(ref _splashPending, rate, (float)delta);
        if (ripples == 0)
        {
            return;
        }
        var ws = WaterSystem.Instance;
        if (ws == null)
        {
            return;
        }
        var space = GetWorld3D()?.DirectSpaceState;
        for (int i = 0; i < ripples; i++)
        {
            // RandiRange includes both ends, so Count - 1 is the last crown.
            int crown = _splashRandom.RandiRange(0, _wetCrowns.Count - 1);
            var (c, r) = _wetCrowns[crown];
            Vector2 landing = LeafSplashes.LandingPoint(c, r, carry, _splashRandom.Randf(), _splashRandom.Randf());
            float size = LeafSplashes.Strength(_splashRandom.Randf());
            // _wetBase is read with the same index, so it must stay in step with _wetCrowns.
            float basisFloor = _wetBase[crown];
            // Ripple at the water system's level where it has water at the impact; else look for a water volume below
            // the crown's base and ripple at its surface.
            if (ws.HasWaterAt(new Vector3(landing.X, basisFloor, landing.Y)))
            {
                ws.RegisterRipple(new Vector3(landing.X, ws.WaterLevel, landing.Y), size);
            }
            else if (WaterVolume.FindBelow(space, landing.X, landing.Y, basisFloor + 4f, 14f, out float bed) != null)
            {
                ws.RegisterRippleOver(new Vector3(landing.X, bed, landing.Y), size);
            }
        }
    }

    GpuParticles3D BuildMotes()
    {
        _motesProcess = new ShaderMaterial
        {
            Shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Weather/AirMotes.gdshader"),
        };
        _motesProcess.SetShaderParameter(DriftGroundHeight, _driftHeightTex);
        _motesProcess.SetShaderParameter(DriftGhSize, DriftHeightSpan);
        // Vegetation habitat: an RG8 image over the shared buffer, refitted in the background (see UpdateHabitat).
        _habitatImage = Image.CreateFromData(HabitatRes, HabitatRes, false, Image.Format.Rg8, _habitatBuf);
        _habitatTex = ImageTexture.CreateFromImage(_habitatImage);
        _motesProcess.SetShaderParameter(MotesHabitat, _habitatTex);
        _motesProcess.SetShaderParameter(MotesHabOrigin, Vector2.Zero);
        // Amount is the motes' global cap; DriveMotes scales it with AmountRatio.
        var motes = new GpuParticles3D
        {
            Name = "AirMotes",
            PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On,
            Amount = 900,
            Lifetime = 14,
            LocalCoords = false,

            FixedFps = 0,
            Emitting = false,
            ProcessMaterial = _motesProcess,
            DrawPasses = 1,
        };
        motes.DrawPass1 = new QuadMesh { Size = new Vector2(0.1f, 0.1f) };
        (motes.DrawPass1 as QuadMesh).Material = new ShaderMaterial
        {
            Shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Weather/AirMotesDraw.gdshader"),
            RenderPriority = 10,
        };
        motes.VisibilityAabb = new Aabb(new Vector3(-40, -30, -40), new Vector3(80, 60, 80));
        return motes;
    }
    /// <summary>
    /// Shares of the air motes, each 0..1: buds (X), night-time drift (Y) and pollen (Z).
    /// </summary>
    public static Vector3 MoteShare(Vector4 seasons, float sunAltitudeDeg, float temperatureC, float windSpeed, float rainMmH, float fogDensity)
    {
        float sunUp = Mathf.SmoothStep(-2f, 12.0f, sunAltitudeDeg); // buds and pollen want daylight
        float dark = 1f - Mathf.SmoothStep(-9f, -1f, sunAltitudeDeg); // the drift wants the night

        // The first season weight counts fully and the second at 0.45.
        float willows = seasons.X + 0.45f * seasons.Y;

        // Strong wind clears the air of all of them.
        float canopyWind = 1.0f - Mathf.SmoothStep(4f, 9f, windSpeed);
        // Rain of 0.3 mm/h or more stops all motes, and wind of 9 or more does too.
        float falling = 1.0f - Mathf.SmoothStep(0f, 0.3f, rainMmH); // rain carries everything down
        // Fog density of 0.125 or more keeps buds and pollen out of the air; the drift ignores
        // fog.
        float aloft = falling * (1.0f - Mathf.Clamp(fogDensity * 8f, 0f, 1f));
        float budding = willows * sunUp * Mathf.SmoothStep(7f, 16.0f, temperatureC) * canopyWind * aloft;

        float drift = (seasons.Y + 0.12f * seasons.X + 0.1f * seasons.Z) * dark
            * Mathf.SmoothStep(11f, 18.0f, temperatureC) * canopyWind * falling;

        // Pollen needs a breeze but thins out in a gale.
        float pollen = (seasons.X * 0.75f + seasons.Y * 0.35f)
            * sunUp * Mathf.SmoothStep(7f, 16.0f, temperatureC)
            * Mathf.SmoothStep(0.5f, 2.5f, windSpeed) * (1f - 0.7f * Mathf.SmoothStep(7f, 18.0f, windSpeed))
            * aloft * 0.05f;

        return new Vector3(
            Mathf.Clamp(budding, 0f, 1f),
            Mathf.Clamp(drift, 0f, 1f),
            Mathf.Clamp(pollen, 0f, 1f));
    }
    /// <summary>The pollen share of <see cref="MoteShare"/>.</summary>
    public static float SeedShare(Vector4 seasons, float sunAltitudeDeg, float temperatureC, float windSpeed, float rainMmH, float fogDensity)
        => MoteShare(seasons, sunAltitudeDeg, temperatureC, windSpeed, rainMmH, fogDensity).Z;

    void DriveMotes(WeatherSample weather, Vector3 viewPoint, Vector3 groundPoint, Vector3 wind)
    {
        float sunAlt = CelestialController.Instance?.SunAltitudeDegrees ?? 45f; // without a sky the sun defaults high (daytime)
        Vector3 share = MoteShare(SeasonField.Weights(TimeManager.Instance), sunAlt, weather.TemperatureC,
            weather.WindSpeed, weather.RainMmH, weather.FogDensity) * _shelter;
        // Pollen is kept out of total because its share is at most 0.05 and would be lost beside
        // buds and drift.
        float total = (float)Mathf.Max(share.X, share.Y);
        if (Mathf.Max(total, share.Z) <= 0.005f)
        {
            _motes.Emitting = false;
            return;
        }
        EnsureTerrainHeightmap(groundPoint);
        // Take a finished habitat fill, and start a new one every 2 s or when emission starts.
        ApplyHabitat();
        _habitatTimer -= GetProcessDeltaTime();
        // A restart refits at once, since the habitat may be stale after a pause.
        if (!_motes.Emitting || _habitatTimer <= 0)
        {
            _habitatTimer = 2.0;
            UpdateHabitat(viewPoint.X, viewPoint.Z);
        }
        _motes.Emitting = true;
        _motes.GlobalPosition = viewPoint;
        float gust = WeatherManager.Instance?.LiveGust ?? 0f;
        // Buds and drift are scaled so the larger becomes 1, e.g. (0.3, 0.1) gives (1, 0.33);
        // below 0.02 they pass unscaled.
        float inverseTotal = total > 0.02f ? total : 1f;
        // Pollen tops out at 0.05 in MoteShare, so this maps it to 0..1, times 0.6 with no gust up
        // to 2 at full gust; 0.025 at gust 0.5 gives 0.65.
        float dryHabitat = Mathf.Clamp(share.Z / 0.05f * (0.6f + 1.4f * gust), 0f, 1f);
        _motesProcess.SetShaderParameter(MotesShare, new Vector3(share.X / inverseTotal, share.Y / inverseTotal, dryHabitat));
        _motesProcess.SetShaderParameter(MotesWind, (wind * (1f + 0.8f * gust)).LimitLength(8f));
        // Amount is the GPU pool's cap; the ratio follows the strongest share, pollen lifted by the gust.
        _motes.AmountRatio = Mathf.Clamp(
            Mathf.Max(total, share.Z * 15f * (0.6f + 1.4f * gust)), 0.05f, 1f);
    }

    /// <summary>Habitat tones (red, green) a biome's vegetation gives the motes.</summary>
    static Vector2 BiomeHome(Biome biome) => biome switch
    {
        Biome.Meadow => new(1.0f, 0.8f),
        Biome.Plains => new(0.9f, 0.4f),
        Biome.Grassland => new(0.8f, 0.35f),
        Biome.Savanna => new(0.45f, 0.2f),
        Biome.Forest => new(0.4f, 0.55f),
        Biome.Rainforest => new(0.25f, 0.7f),
        Biome.Swamp => new(0.25f, 1.0f),
        Biome.Taiga => new(0.2f, 0.15f),
        Biome.Tundra => new(0.15f, 0.0f),
        _ => Vector2.Zero, // no vegetation
    };

    /// <summary>Start a refit of the 64 m vegetation habitat around the given centre on a background task; skipped while one is still running.</summary>
    void UpdateHabitat(float centreX, float centreZ)
    {
        if (_habitatRunning || WorldRuntime.Current is not { } runtime)
        {
            return;
        }
        // Half the span is HabitatRes texels × 2 m / 2 = HabitatRes metres, so the centre lands
        // mid-bitmap; with 32 texels, centre X 100 gives origin 68, covering 68..132.
        float originX = centreX - HabitatRes;
        float originZ = centreZ - HabitatRes;
        _habitatPendingOrigin = new Vector2(originX, originZ);
        _habitatRunning = true;
        TerrainSurface surface = runtime.Surface;
        // The worker owns these two buffers until _habitatDone is set, and _habitatRunning keeps a
        // second task from writing them in the meantime.
        byte[] into = _habitatWork;
        bool[] water = _habitatWater;
        _ = Task.Run(() =>
        {
            // The finally sets _habitatDone even when the fill throws, so ApplyHabitat still
            // clears _habitatRunning; without it no later refit could start.
            try { FillHabitat(surface, originX, originZ, water, into); }
            catch (Exception e) { Interlocked.Exchange(ref _habitatFailure, e.ToString()); }
            finally { Volatile.Write(ref _habitatDone, 1); }
        });
    }

    /// <summary>Upload a finished background fill: the image data, the texture update and the habitat origin, on the render thread.</summary>
    void ApplyHabitat()
    {
        // This Volatile.Read pairs with the worker's Volatile.Write, so the bitmap the worker
        // wrote is visible before it is uploaded.
        if (!_habitatRunning || Volatile.Read(ref _habitatDone) == 0)
        {
            return;
        }
        // Clear both flags before the failure check, so a failed fill still frees the next refit;
        // on failure the old texture and origin stay.
        _habitatRunning = false;
        Volatile.Write(ref _habitatDone, 0);
        var failure = Interlocked.Exchange(ref _habitatFailure, null);
        if (failure != null)
        {
            GD.PushError($"[Precipitation] mote habitat worker failed: {failure}");
            return;
        }
        _habitatImage.SetData(HabitatRes, HabitatRes, false, Image.Format.Rg8, _habitatWork);
        _habitatTex.Update(_habitatImage);
        // The origin changes only together with its data, so the shader never reads new texels at
        // the old origin.
        _motesProcess.SetShaderParameter(MotesHabOrigin, _habitatPendingOrigin);
    }

    /// <summary>
    /// Fill the 32×32 habitat bitmap (2 m texels): water texels stay empty, land takes its biome's tones, greener near water.
    /// </summary>
    internal static void FillHabitat(TerrainSurface surface, float originX, float originZ, bool[] water, byte[] into)
    {
        const float spacing = 2f;
        for (int z = 0; z < HabitatRes; z++)
        {
            for (int x = 0; x < HabitatRes; x++)
            {
                float bx = originX + (x + 0.5f) * spacing, bz = originZ + (z + 0.5f) * spacing;
                // Water where the surface lies below zero or the field's water bed is strong.
                water[z * HabitatRes + x] = surface.Height(bx, bz) < 0f || surface.Field.WaterBed(bx, bz) > 0.35f;
            }
        }
        // Every water texel is marked in the first pass before this pass reads neighbours for
        // shoreline.
        for (int z = 0; z < HabitatRes; z++)
        {
            for (int x = 0; x < HabitatRes; x++)
            {
                var index = z * HabitatRes + x;
                if (water[index])
                {
                    into[index * 2] = 0; // rg = 0 is none
                    into[index * 2 + 1] = 0;
                    continue;
                }
                // Closeness to the nearest water texel within 6 texels.
                float shoreline = 0f;
                for (int dz = -6; dz <= 6 && shoreline < 1f; dz++)
                {
                    for (int dx = -6; dx <= 6; dx++)
                    {
                        int nx = x + dx, nz = z + dz;
                        if (nx >= 0 && nz >= 0 && nx < HabitatRes && nz < HabitatRes && water[nz * HabitatRes + nx])
                        {
                            // A water texel 3 texels away gives d = 0.5, so shoreline 0.5; one at
                            // (6, 6) is past 6 texels, so it clamps to 0.
                            float d = MathF.Sqrt(dx * dx + dz * dz) / 6f;
                            shoreline = MathF.Max(shoreline, 1f - Mathf.Clamp(d, 0f, 1f));
                        }
                    }
                }
                float gx = originX + (x + 0.5f) * spacing, gz = originZ + (z + 0.5f) * spacing;
                var home = BiomeHome(surface.SurfaceBiome(gx, gz));
                float a = home.X;
                // Green is raised to at least 0.9 × shoreline; a water texel next door (d = 1/6)
                // lifts it to 0.75.
                float b = MathF.Max(home.Y, shoreline * 0.9f);
                // The cast truncates: 1.0 gives 255, 0.8 gives 204.
                into[index * 2] = (byte)(Mathf.Clamp(a, 0f, 1f) * 255);
                into[index * 2 + 1] = (byte)(Mathf.Clamp(b, 0f, 1f) * 255);
            }
        }
    }
}
