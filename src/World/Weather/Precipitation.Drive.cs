using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// The near-field precipitation around the camera — GPU particles, so no per-frame allocation.
///
///  - RAIN (and sleet)        — thin streak quads aligned along their own fall velocity.
///  - SNOW                    — camera-facing flakes drifting on the wind.
///  - DRIFT                   — ground-hugging blown snow that travels along the wind.
///  - SPLASH                  — rain splashes on the terrain under the eyes.
///  - WIND LINES, DEBRIS, CANOPY, MOTES, BIRDS — wind and ambient life.
///
/// Every emitter's drift velocity comes from WeatherSample.Wind in m/s.
/// </summary>
public sealed partial class Precipitation : Node3D {
    public override void _Ready() {
        _rain = BuildRain();
        _snow = BuildSnow();
        _drift = BuildDrift();
        _splash = BuildSplash();
        _windLines = BuildWindLines();
        _debris = BuildDebris();
        _canopy = BuildCanopy();
        _motes = BuildMotes();
        _birds = BuildBirds();
        AddChild(_canopy);
        AddChild(_motes);
        AddChild(_birds);
        AddChild(_rain);
        AddChild(_snow);
        AddChild(_drift);
        AddChild(_splash);
        AddChild(_windLines);
        AddChild(_debris);
    }

    public override void _ExitTree() {
        // Leaving the tree drops the texture, crown, habitat and ramp references held by the
        // materials.
        _rainSurface.SetShaderParameter(PrecipTexture, default);
        _snowSurface.SetShaderParameter(PrecipTexture, default);
        _driftSurface.SetShaderParameter(PrecipTexture, default);
        _windLinesSurface.SetShaderParameter(PrecipTexture, default);
        _debrisSurface.SetShaderParameter(PrecipTexture, default);
        _canopySurface.SetShaderParameter(PrecipTexture, default);
        _canopyProcess.SetShaderParameter(CanopyCrowns, default);
        _motesProcess.SetShaderParameter(MotesHabitat, default);
        _rainProcess.ColorRamp = null;
        // The splash material is reached through its mesh because no field holds it.
        if (_splash.DrawPass1 is QuadMesh quad && quad.Material is ShaderMaterial material) {
            material.SetShaderParameter(PrecipTexture, default);
        }
    }

    /// <summary>
    /// Repositions the emitters around <paramref name="viewPoint"/> and sets their
    /// intensities. <paramref name="groundPoint"/> is the weather centre on the ground, used
    /// by the ground-hugging emitters.
    /// <paramref name="flash"/> is the live lightning wash (0..1) — precipitation is
    /// lit by the same bolt as everything else.
    /// Underwater or in a dungeon every emitter stops.
    /// </summary>
    public void Drive(WeatherSample weather, Vector3 viewPoint, Vector3 groundPoint, float flash) {
        // Emitting=false only stops new spawns, so live particles finish their lifetime; the birds
        // are hidden through Visible so they vanish at once. Shelter and heightmap timers are not
        // advanced while stopped.
        if (Zalteno.Core.World.Water.UnderwaterEffect.IsCameraSubmerged
            || WeatherManager.IsInDungeon(viewPoint)) {
            _rain.Emitting = false;
            _snow.Emitting = false;
            _drift.Emitting = false;
            _splash.Emitting = false;
            _windLines.Emitting = false;
            _debris.Emitting = false;
            _canopy.Emitting = false;
            _motes.Emitting = false;
            _birdsHidden = true;
            _birds.Visible = false;
            return;
        }

        UpdateShelter(viewPoint);
        // A finished fill is uploaded before the drives run, so DriveDrift can request the next
        // one in the same frame.
        _driftHeightTimer -= GetProcessDeltaTime();
        ApplyDriftHeightmap();

        // Wind in the horizontal plane; the falling emitters get it capped at 16 m/s.
        Vector3 driftVelocity = new Vector3(weather.Wind.X, 0.0f, weather.Wind.Y);
        // Only rain, snow and drift get the 16 m/s cap. Wind lines, debris, canopy, motes and
        // birds get the raw wind and apply their own caps.
        Vector3 driftClamped = driftVelocity.LimitLength(16.0f);

        DriveRain(weather, viewPoint, driftClamped, flash);
        DriveSnow(weather, viewPoint, driftClamped, flash);
        DriveDrift(weather, viewPoint, groundPoint, driftClamped, flash);
        DriveWindLines(weather, viewPoint, groundPoint, driftVelocity, flash);
        DriveDebris(weather, viewPoint, groundPoint, driftVelocity, flash);
        DriveCanopy(weather, viewPoint, groundPoint, driftVelocity);
        DriveMotes(weather, viewPoint, groundPoint, driftVelocity);
        _birdsHidden = false;
        _birds.Visible = true;
        DriveBirds(weather, viewPoint, groundPoint, driftVelocity);
        DriveSplash(weather, viewPoint);
    }

    // --- One drive per emitter -------------------------------------------------------

    private void DriveRain(WeatherSample weather, Vector3 viewPoint, Vector3 drift, float flash) {
        float intensity = weather.RainMmH * _shelter;
        bool emitting = intensity > 0.04f;
        _rain.Emitting = emitting;
        if (!emitting) {
            return;
        }

        // Drops fall at 9 m/s and carry the wind, with a ±6% spread in speed.
        Vector3 velocity = drift + new Vector3(0.0f, -9.0f, 0.0f);
        // The fall adds −9 vertically to a horizontal drift, so the speed is at least 9 and the
        // division below cannot hit zero. With 12 m/s wind it is √(144+81) = 15, spread
        // 14.1..15.9.
        float averageSpeed = (float)velocity.Length();
        float fallLifetime = 2.0f;
        _rainProcess.Direction = velocity / averageSpeed;
        _rainProcess.InitialVelocityMin = averageSpeed * 0.94f;
        _rainProcess.InitialVelocityMax = averageSpeed * 1.06f;
        _rain.Lifetime = fallLifetime;

        // With a 2 s lifetime and 9 m/s fall, the box sits 9 m above the eyes, moved upwind by one
        // second of drift (at most 12 m).
        _rain.GlobalPosition = viewPoint + Anchor(drift, fallLifetime, 9.0f);

        float look = WeatherSample.RainLook(intensity);
        float stillDrizzle = Mathf.SmoothStep(0.04f, 0.5f, intensity);
        // The 12% floor from stillDrizzle keeps drizzle visible. From 0.5 mm/h up the floor is
        // full and look sets the rest.
        _rain.AmountRatio = Mathf.Clamp(0.12f * stillDrizzle + look * 0.88f, 0.0f, 1.0f);
        float size = WeatherSample.RainLook(intensity * 0.6f);
        _rainProcess.ScaleMin = Mathf.Lerp(0.55f, 0.85f, size);
        _rainProcess.ScaleMax = Mathf.Lerp(0.95f, 1.35f, size);

        // Light rain is fainter; the flash lifts the alpha so lightning lights the rain.
        float alpha = Mathf.Lerp(0.16f, 0.34f, size)
            * Mathf.Lerp(0.45f, 1.0f, stillDrizzle) + flash * 0.5f;
        _rainSurface.SetShaderParameter(PrecipAlbedo,
            new Color(0.78f, 0.84f, 0.92f, Mathf.Clamp(alpha, 0.0f, 1.0f)));
    }

    private void DriveSnow(WeatherSample weather, Vector3 viewPoint, Vector3 drift, float flash) {
        float intensity = weather.SnowMmH * _shelter;
        bool emitting = intensity > 0.02f;
        _snow.Emitting = emitting;
        if (!emitting) {
            return;
        }

        // Flakes fall from above instead of drifting past sideways: the wind sets the
        // direction but only a fifth of its strength.
        Vector3 flakeDrift = drift * 0.2f;
        // The 0.01 floor keeps the division finite in a calm.
        float crossTime = 32.0f / Mathf.Max((float)flakeDrift.Length(), 0.01f);
        float cloudLifetime = Mathf.Clamp(Mathf.Min(10.909091f, crossTime), 1.2f, 5.0f);
        _snow.Lifetime = cloudLifetime;

        _snow.GlobalPosition = viewPoint + Anchor(flakeDrift, cloudLifetime, SnowFallSpeed);

        float mix = Mathf.SmoothStep(12.0f, 26.0f, weather.WindSpeed);
        float founding = Mathf.Clamp(intensity / 1.2f, 0.0f, 1.0f);
        float nativeSnow = Mathf.SmoothStep(0.02f, 0.12f, intensity);
        _snow.AmountRatio = Mathf.Clamp(0.12f * nativeSnow + founding * 0.72f + mix * 0.3f * nativeSnow, 0.0f, 1.0f);
        _snowProcess.SetShaderParameter(SnowWind, flakeDrift);
        // Sway, eddy and spin reach their maxima at 22 m/s.
        float f = Mathf.Clamp(weather.WindSpeed / 22.0f, 0.0f, 1.0f);
        _snowProcess.SetShaderParameter(SnowSwaySpeed, Mathf.Lerp(0.45f, 0.66f, f));
        _snowProcess.SetShaderParameter(SnowEddySpeed, Mathf.Lerp(0.18f, 0.55f, f));
        _snowProcess.SetShaderParameter(SnowSpinMax, Mathf.Lerp(0.9f, 4.0f, f));   // rad/s — caught flakes turn
        _snowProcess.SetShaderParameter(SnowScaleMin, Mathf.Lerp(0.5f, 0.8f, mix));
        _snowProcess.SetShaderParameter(SnowScaleMax, Mathf.Lerp(1.25f, 2.1f, mix));

        float alpha = Mathf.Clamp(0.55f + founding * 0.3f + mix * 0.3f + flash * 0.3f, 0.0f, 1.0f);
        _snowSurface.SetShaderParameter(PrecipAlbedo, new Color(1, 1, 1, alpha));
    }

    private void DriveDrift(WeatherSample weather, Vector3 viewPoint, Vector3 groundPoint, Vector3 drift,
            float flash) {
        WeatherManager wm = WeatherManager.Instance;
        WorldRuntime? rt = WorldRuntime.Current;
        // The biome under the ground point feeds the drift reading.
        BiomeTable.Biome biome = rt?.BiomeAt((float)groundPoint.X, (float)groundPoint.Z) ?? BiomeTable.Biome.Plains;
        float windForSlab = wm?.WindEffectiveSpeed ?? weather.WindSpeed;
        // In strong wind, the share of a ring probe that lies below sea level marks a coast.
        float coastal = windForSlab > 7.0f ? CoastalFraction(groundPoint) : 0.0f;
        WindborneDrift.Reading wind = WindborneDrift.At(
            weather, biome, windForSlab,
            wm?.GroundBlizzard ?? 0.0f, wm?.SnowDepth ?? 0.0f,
            wm?.SurfaceWetness ?? 0.0f, coastal);
        float intensity = wind.Load * _shelter;
        bool emitting = intensity > 0.03f;
        _drift.Emitting = emitting;
        if (!emitting) {
            return;
        }

        // The ground under the point sets the emitter height: drifts live just above the deposit.
        float terrainHeight = rt?.Surface.Height((float)groundPoint.X, (float)groundPoint.Z) ?? (float)groundPoint.Y;
        // Exposure is 0 at ground level and 1 from 22 m up; at 11 m above ground half of the drift
        // load stays grounded.
        float exposure = (float)Mathf.Clamp((viewPoint.Y - terrainHeight) / 22.0, 0.0, 1.0);
        float grounded = intensity * (1.0f - exposure);

        Vector3 localVelocity = drift * 0.5f;
        // The emitter shifts along the wind by 40% of a lifetime's travel, capped at 6 m.
        Vector3 motion = (localVelocity * (float)_drift.Lifetime * 0.4f).LimitLength(6.0f);
        float driftX = (float)(groundPoint.X + motion.X);
        float driftZ = (float)(groundPoint.Z + motion.Z);
        _drift.GlobalPosition = new Vector3(driftX, terrainHeight + DriftBoxLift, driftZ);
        _drift.AmountRatio = Mathf.Clamp(0.14f * Mathf.SmoothStep(0.03f, 0.2f, intensity)
            + grounded * 1.15f, 0.0f, 1.0f);
        // While active, drift keeps the heightmap centred on its own emitter.
        RequestDriftHeightmap(driftX, driftZ);
        _driftProcess.SetShaderParameter(DriftWind, localVelocity);
        float gust = wm?.LiveGust ?? 0.0f;
        _driftProcess.SetShaderParameter(DriftEddySpeed, Mathf.Lerp(0.9f, 2.4f, intensity));
        _driftProcess.SetShaderParameter(DriftSettle, Mathf.Lerp(0.28f, 0.18f, gust));
        _driftProcess.SetShaderParameter(DriftLoftSpeed, Mathf.Lerp(0.35f, 0.95f,
            Mathf.Clamp(intensity + gust * 0.35f, 0.0f, 1.0f)));
        // The streaks follow the wind that owns the ground right now.
        Vector3 windDirection = localVelocity.LengthSquared() > 1e-3f
            ? localVelocity.Normalized() : Vector3.Right;
        // Shear ramps in with the wind from 5 to 19 m/s.
        float shear = Mathf.Clamp((windForSlab - 5.0f) / 14.0f, 0.0f, 1.0f);
        _driftSurface.SetShaderParameter(DriftWindDir, windDirection);
        _driftSurface.SetShaderParameter(DriftWindShear, shear);

        // Snow albedo, darker for greyer or wetter snow.
        Color tint = wind.Tint;
        float wetness = 1.0f - tint.V;
        float alpha = Mathf.Clamp(0.26f + grounded * 0.45f + wetness * 0.1f + flash * 0.2f, 0.0f, 0.72f);

        _driftSurface.SetShaderParameter(PrecipAlbedo,
            new Color(tint.R, tint.G, tint.B, alpha));
    }

    private void DriveWindLines(WeatherSample weather, Vector3 viewPoint, Vector3 groundPoint,
            Vector3 wind, float flash) {
        WeatherManager wm = WeatherManager.Instance;
        float windSpd = wm?.WindEffectiveSpeed ?? weather.WindSpeed;
        float gust = wm?.LiveGust ?? 0.0f;
        // Each unit of gust counts as 2.4 m/s of extra wind.
        float load = Mathf.SmoothStep(4.6f, 17.5f, windSpd + gust * 2.4f) * _shelter;
        bool emitting = load > 0.02f;
        _windLines.Emitting = emitting;
        if (!emitting) {
            return;
        }

        EnsureTerrainHeightmap(groundPoint);
        Vector3 driftVector = wind.LimitLength(18.0f) * (0.85f + gust * 0.3f);
        // Even a light breeze keeps the lines moving at 3 m/s.
        if (driftVector.LengthSquared() < 9.0) {
            driftVector = driftVector.Normalized() * 3.0f;
        }

        float lifetime = (float)_windLines.Lifetime;
        // The spawn offset is capped at 18 m, so strong wind cannot push the emitter out of view.
        Vector3 streak = (driftVector * lifetime * 0.45f).LimitLength(18.0f);

        // Spawn upwind of the view, a little above the eyes.
        _windLines.GlobalPosition = viewPoint
            + new Vector3(0.0f, 1.4f, 0.0f)
            - streak;
        _windLines.AmountRatio = Mathf.Clamp(0.15f * Mathf.SmoothStep(0.02f, 0.2f, load) + load * 0.85f, 0.0f, 1.0f);

        // Wave strength tracks the wind.
        float waveStrength = Mathf.Lerp(0.28f, 0.58f, Mathf.Clamp(load + gust * 0.4f, 0.0f, 1.0f));
        _windLinesProcess.SetShaderParameter(DriftWind, driftVector);
        _windLinesProcess.SetShaderParameter(WindLinesWaveStrength, waveStrength);
        _windLinesSurface.SetShaderParameter(WindLinesWaveStrength, waveStrength);

        // Lines are ghosts: cap the alpha so they read as movement, not solid wires.
        float alpha = Mathf.Lerp(0.09f, 0.28f, load) + gust * 0.08f + flash * 0.15f;
        _windLinesSurface.SetShaderParameter(PrecipAlbedo, new Color(0.92f, 0.96f, 1.0f, Mathf.Clamp(alpha, 0.0f, 0.42f)));
    }

    /// <summary>
    /// Wind-tossed litter near the ground: leaves, pine needles, petals, dry grass and
    /// cinders, mixed by biome, season, snow cover and wetness, and gated on the wind.
    /// </summary>
    private void DriveDebris(WeatherSample weather, Vector3 viewPoint, Vector3 groundPoint,
            Vector3 wind, float flash) {
        WeatherManager wm = WeatherManager.Instance;
        WorldRuntime? rt = WorldRuntime.Current;
        BiomeTable.Biome biome = rt?.BiomeAt((float)groundPoint.X, (float)groundPoint.Z) ?? BiomeTable.Biome.Plains;
        Season season = TimeManager.Instance?.CurrentSeason ?? Season.Spring;

        float windEffective = wm?.WindEffectiveSpeed ?? weather.WindSpeed;
        float cover = wm?.SnowCover ?? 0.0f;
        float wetness = wm?.SurfaceWetness ?? 0.0f;
        WindDebris.Profile profile = WindDebris.Evaluate(biome, season, windEffective, cover, wetness);
        float amount = profile.Amount * _shelter;
        // Litter thins out as the eyes rise above the ground.
        float groundHeight = rt?.Surface.Height((float)groundPoint.X, (float)groundPoint.Z) ?? (float)groundPoint.Y;
        // Litter fades out fully at 24 m above the ground.
        float heightAbove = (float)Mathf.Clamp((viewPoint.Y - groundHeight) / 24.0, 0.0, 1.0);
        amount *= 1.0f - heightAbove;
        bool emitting = amount > 0.02f;
        _debris.Emitting = emitting;
        if (!emitting) {
            return;
        }

        EnsureTerrainHeightmap(groundPoint);

        float gust = wm?.LiveGust ?? 0.0f;
        Vector3 velocity = wind.LimitLength(14.0f) * (0.62f + gust * 0.25f);
        float lifetime = (float)_debris.Lifetime;
        Vector3 reach = (velocity * lifetime * 0.4f).LimitLength(16.0f);

        // Spawn upwind of the view, at least 2.2 m above the ground.
        _debris.GlobalPosition = new Vector3(viewPoint.X - reach.X,
            Mathf.Max((float)viewPoint.Y, groundHeight + 2.2f),
            viewPoint.Z - reach.Z);
        _debris.AmountRatio = Mathf.Clamp(0.1f * Mathf.SmoothStep(0.02f, 0.2f, amount) + amount * 0.9f, 0.0f, 1.0f);
        _debrisProcess.SetShaderParameter(DriftWind, velocity);
        _debrisProcess.SetShaderParameter(DebrisCategoryWeights,
            new Vector4(profile.LeafWeight, profile.NeedleWeight, profile.GrassWeight, profile.PetalWeight));
        _debrisProcess.SetShaderParameter(DebrisCinderWeight, profile.CinderWeight);
        _debrisProcess.SetShaderParameter(DebrisColorA,
            new Vector3(profile.ColorA.R, profile.ColorA.G, profile.ColorA.B));
        _debrisProcess.SetShaderParameter(DebrisColorB,
            new Vector3(profile.ColorB.R, profile.ColorB.G, profile.ColorB.B));
        _debrisProcess.SetShaderParameter(DebrisColorC,
            new Vector3(profile.ColorC.R, profile.ColorC.G, profile.ColorC.B));
        float calmness = Mathf.Clamp(windEffective / 18.0f, 0.0f, 1.0f);
        _debrisProcess.SetShaderParameter(DebrisFlutterSpeed,
            Mathf.Lerp(1.0f, 1.9f, calmness));
        _debrisProcess.SetShaderParameter(DebrisEddySpeed, Mathf.Lerp(1.1f, 2.6f,
            Mathf.Clamp(calmness + gust * 0.35f, 0.0f, 1.0f)));
        _debrisProcess.SetShaderParameter(DebrisTumbleRate, Mathf.Lerp(3.2f, 6.8f, calmness));

        float alpha = Mathf.Clamp(0.88f + flash * 0.12f, 0.0f, 1.0f);
        _debrisSurface.SetShaderParameter(PrecipAlbedo, new Color(1, 1, 1, alpha));
    }

    /// <summary>
    /// Requests the ground heightmap around <paramref name="groundPoint"/> when the drift
    /// emitter, which otherwise keeps it current, is idle.
    /// </summary>
    private void EnsureTerrainHeightmap(Vector3 groundPoint) {
        // Only one fill runs at a time. While drift emits it already keeps the map current, so
        // other emitters do not move its centre.
        if (_drift.Emitting) {
            return;
        }

        RequestDriftHeightmap((float)groundPoint.X, (float)groundPoint.Z);
    }

    /// <summary>
    /// Fraction (0..1) of 8 ring samples at CoastalProbeRadius that are below sea level.
    /// </summary>
    private static float CoastalFraction(Vector3 groundPoint) {
        WorldRuntime? rt = WorldRuntime.Current;
        // Without a world, nothing counts as coast.
        if (rt is null) return 0.0f;
        int below = 0;
        for (int i = 0; i < 8; i += 1) {
            float angle = (float)(Mathf.Tau * i / 8.0);
            float x = (float)(groundPoint.X + Mathf.Cos(angle) * CoastalProbeRadius);
            float z = (float)(groundPoint.Z + Mathf.Sin(angle) * CoastalProbeRadius);
            // Below sea level means a surface height under 0.
            if (rt.Surface.Height(x, z) < 0.0f) below += 1;
        }
        return below / 8.0f;
    }

    /// <summary>
    /// Fills the drift heightmap around the given centre on a worker thread, at most once per
    /// interval and one fill at a time; ApplyDriftHeightmap uploads it at the next frame.
    /// The fill is skipped while the surface, its overlay and the centre are unchanged.
    /// </summary>
    private void RequestDriftHeightmap(float centreX, float centreZ) {
        if (_driftHeightTimer > 0.0 || _driftHeightRunning) { return; }

        WorldRuntime? rt = WorldRuntime.Current;
        if (rt is null) { return; }

        // The timer is reset before the unchanged-check, so a skipped fill also waits a full
        // interval before the next check.
        _driftHeightTimer = DriftHeightInterval;
        TerrainSurface surface = rt.Surface;
        int overlayVersion = surface.Overlay.Version;
        if (ReferenceEquals(_driftHeightSurface, surface)
            && overlayVersion == _driftHeightOverlayVersion
            && Mathf.Abs(centreX - _driftHeightCentre.X) < 1.0
            && Mathf.Abs(centreZ - _driftHeightCentre.Y) < 1.0) { return; }

        _driftHeightSurface = surface;
        _driftHeightOverlayVersion = overlayVersion;
        _driftHeightCentre = new Vector2(centreX, centreZ);
        float originX = centreX - 72.0f;
        float originZ = centreZ - 72.0f;
        // 4.114286 is 144/35: 35 steps span the 144 m from centre−72 to centre+72.
        float step = 4.114286f;
        // The worker captures the surface and buffer locally. The origin is stored apart from the
        // live centre, so the upload pairs the data with the origin it was sampled at.
        byte[] buffer = _driftHeightBuf;
        _driftHeightPendingOrigin = new Vector2(originX, originZ);
        _driftHeightRunning = true;

        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                for (int z = 0; z < DriftHeightRes; z += 1)
                {
                    float worldZ = originZ + z * step;
                    // Four bytes per sample, so row z starts at z·DriftHeightRes·4 bytes.
                    int rowOffset = z * DriftHeightRes * 4;
                    for (int x = 0; x < DriftHeightRes; x += 1)
                    {
                        // The buffer is the heightmap's Rf pixel format: little-endian floats.
                        float worldX = originX + x * step;
                        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(
                            System.MemoryExtensions.AsSpan(buffer, rowOffset + x * 4, 4),
                            surface.Height(worldX, worldZ));
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Only the text is kept. The finally block still raises the done flag.
                System.Threading.Interlocked.Exchange(ref _driftHeightFailure, ex.ToString());
            }
            finally
            {
                // Publishes the buffer for ApplyDriftHeightmap's acquire read.
                System.Threading.Volatile.Write(ref _driftHeightDone, 1);
            }
        });
    }

    private void ApplyDriftHeightmap() {
        // Handshake with the worker: _driftHeightRunning is touched only on the main thread, while
        // _driftHeightDone is set by the worker in its finally block, so a failed fill still ends
        // the run.
        if (!_driftHeightRunning || System.Threading.Volatile.Read(ref _driftHeightDone) == 0) { return; }

        // Clearing the run flag lets RequestDriftHeightmap start the next fill. It refuses while a
        // run is in flight, so the shared buffer is never written during this upload.
        _driftHeightRunning = false;
        System.Threading.Volatile.Write(ref _driftHeightDone, 0);
        // Taking the failure clears it, so each error is reported once.
        string? failure = System.Threading.Interlocked.Exchange(ref _driftHeightFailure, null);
        if (failure is not null) {
            GD.PushError($"[Precipitation] drift heightmap worker failed: {failure}");
            // Forgetting the surface makes the next request's unchanged-check fail, so a failed
            // fill is retried rather than skipped.
            _driftHeightSurface = null;
            return;
        }

        _driftHeightImage.SetData(DriftHeightRes, DriftHeightRes, false, Image.Format.Rf,
            _driftHeightBuf);
        _driftHeightTex.Update(_driftHeightImage);
        Vector2 origin = _driftHeightPendingOrigin;
        _driftProcess.SetShaderParameter(DriftGhOrigin, origin);
        _windLinesProcess.SetShaderParameter(DriftGhOrigin, origin);
        _debrisProcess.SetShaderParameter(DriftGhOrigin, origin);
        _canopyProcess.SetShaderParameter(DriftGhOrigin, origin);
        _motesProcess.SetShaderParameter(DriftGhOrigin, origin);
    }

    private void DriveSplash(WeatherSample weather, Vector3 viewPoint) {
        float intensity = weather.RainMmH * _shelter;
        // The 0.3 mm/h threshold is above rain's 0.04, so drizzle falls without splashes.
        bool emitting = intensity > 0.3f;
        _splash.Emitting = emitting;
        if (!emitting) {
            return;
        }

        // Splashes sit on the terrain under the eyes and fade out as the eyes rise above it.
        float terrainHeight = WorldRuntime.Current?.Surface.Height((float)viewPoint.X, (float)viewPoint.Z) ?? (float)viewPoint.Y;
        // At 7 m above the terrain splashes are at half amount; from 14 m up there are none.
        float sinkage = (float)Mathf.Clamp((viewPoint.Y - terrainHeight) / 14.0, 0.0, 1.0);
        // 5 cm of lift keeps splashes from sinking into the terrain.
        _splash.GlobalPosition = new Vector3(viewPoint.X, terrainHeight + 0.05f, viewPoint.Z);
        _splash.AmountRatio = Mathf.Clamp(WeatherSample.RainLook(intensity) * (1.0f - sinkage), 0.0f, 1.0f);
    }

    // --- Helpers ---------------------------------------------------------------------

    /// <summary>
    /// Emitter offset from the eyes: half a lifetime's fall above, and half a lifetime's
    /// drift (capped at 12 m) upwind, so particles cross the view in mid-life.
    /// </summary>
    private static Vector3 Anchor(Vector3 drift, float lifetime, float fallSpeed) {
        // With 3 m/s drift and a 5 s lifetime the offset is 7.5 m upwind. The vertical part is not
        // capped.
        Vector3 offset = drift * lifetime * 0.5f;
        return new Vector3(0.0f, fallSpeed * lifetime * 0.5f, 0.0f)
            - offset.LimitLength(12.0f);
    }

    /// <summary>
    /// Shelter factor (0..1) applied to every emitter: on a fixed cadence an upward ray looks
    /// for a roof over the eyes, and the factor eases toward the result.
    /// </summary>
    private void UpdateShelter(Vector3 viewPoint) {
        _shelterTimer -= GetProcessDeltaTime();
        // The roof test runs only every ShelterInterval; between casts the factor keeps easing
        // toward the last result.
        if (_shelterTimer <= 0.0) {
            _shelterTimer = ShelterInterval;
            PhysicsDirectSpaceState3D? space = GetWorld3D()?.DirectSpaceState;
            if (space is not null) {
                // The ray runs from 0.4 m to 26 m above the eyes. Any hit counts as full shelter.
                _shelterTarget = Rays.Cast(space, viewPoint + new Vector3(0.0f, 0.4f, 0.0f),
                    viewPoint + new Vector3(0.0f, 26.0f, 0.0f), 1u, default(Rid), false).Collided
                    ? 0.0f : 1.0f;
            }
        }

        // At 2.5 per second a full switch between open and sheltered takes 0.4 s.
        _shelter = Mathf.MoveToward(_shelter, _shelterTarget, (float)GetProcessDeltaTime() * 2.5f);
    }

    /// <summary>
    /// A shader material over one of the weather-art textures. Billboarding happens in
    /// the shaders.
    /// </summary>
    private static ShaderMaterial Surface(string shader, Texture2D texture, Color albedo,
            Facing facing, float fadeMin, float fadeMax,
            int hFrames = 1, int vFrames = 1) {
        ShaderMaterial material = new() {
            Shader = ResourceLoader.Load<Shader>(shader),
            RenderPriority = 2,
        };
        material.SetShaderParameter(PrecipTexture, texture);
        material.SetShaderParameter(PrecipAlbedo, albedo);
        material.SetShaderParameter(PrecipBillboard, (int)facing);
        material.SetShaderParameter(PrecipHFrames, hFrames);
        material.SetShaderParameter(PrecipVFrames, vFrames);
        material.SetShaderParameter(PrecipFadeMin, fadeMin);
        material.SetShaderParameter(PrecipFadeMax, fadeMax);
        return material;
    }

    // --- Emitter construction --------------------------------------------------------

    private GpuParticles3D BuildRain() {
        _rainSurface = Surface(PrecipShaderPath, BuildStreakTexture(), new Color(0.78f, 0.84f, 0.92f, 0.22f),
            Facing.Own, 0.9f, 3.5f);

        // The color ramp owns the fade.
        _rainProcess = new ParticleProcessMaterial {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(16.0f, 9.0f, 16.0f),
            Direction = Vector3.Down,
            Spread = 0.0f,
            Gravity = Vector3.Zero,
            InitialVelocityMin = 9.0f,
            InitialVelocityMax = 9.0f,
            ScaleMin = 0.7f,
            ScaleMax = 1.3f,
            ParticleFlagAlignY = true,
            ColorRamp = BuildFadeRamp(),
        };

        // Two crossed streak quads, so a streak stays visible from any side.
        GpuParticles3D particles = new() {
            Name = "Rain",
            PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
            Amount = 6500,
            Lifetime = 1.8,
            LocalCoords = false,
            Explosiveness = 0.0f,
            FixedFps = 0,
            Emitting = false,
            ProcessMaterial = _rainProcess,
            DrawPasses = 2,
            DrawPass1 = new QuadMesh {
                Size = new Vector2(0.024f, 0.4f),
                Orientation = PlaneMesh.OrientationEnum.Z,
                Material = _rainSurface,
            },
            DrawPass2 = new QuadMesh {
                Size = new Vector2(0.024f, 0.4f),
                Orientation = PlaneMesh.OrientationEnum.X,
                Material = _rainSurface,
            },
        };
        // GPU particles do not size their own bounds. A 120 m cube around the emitter keeps them
        // from being culled once they have travelled away.
        particles.VisibilityAabb = new Aabb(new Vector3(-60.0f, -60.0f, -60.0f), new Vector3(120.0f, 120.0f, 120.0f));
        return particles;
    }

    private GpuParticles3D BuildSnow() {
        GpuParticles3D particles = CreateSnowfall(
            new Vector3(16.0f, 6.0f, 16.0f), 4400, out _snowProcess, out _snowSurface);
        particles.Name = "Snow";
        return particles;
    }

    /// <summary>
    /// A camera-facing snowfall volume — the flake emitter <c>_snow</c> uses, factored out
    /// so other snowfall volumes reuse the exact same flake atlas and process shader.
    /// </summary>
    /// <param name="extents">Emission-box half extents in parent-local space.</param>
    /// <param name="amount">Particle count.</param>
    /// <param name="process">The snow process shader material (wind / fall / spin / scale
    /// uniforms are set through <c>SetShaderParameter</c>).</param>
    /// <param name="surface">The shared billboard surface material.</param>
    public static GpuParticles3D CreateSnowfall(Vector3 extents, int amount,
            out ShaderMaterial process, out ShaderMaterial surface) {
        // 4 x 2 flake atlas frames.
        surface = Surface(PrecipShaderPath, BuildFlakeAtlas(), new Color(1.0f, 1.0f, 1.0f, 0.75f),
            Facing.Particle, 0.45f, 1.8f, 4, 2);

        process = new ShaderMaterial {
            Shader = ResourceLoader.Load<Shader>(SnowShaderPath),
        };
        process.SetShaderParameter(SnowEmissionExtents, extents);
        process.SetShaderParameter(SnowFallMin, 0.792f);
        process.SetShaderParameter(SnowFallMax, 1.474f);
        // 4 × 2 frames give 8 atlas cells.
        process.SetShaderParameter(SnowAtlasFrames, 8.0f);
        process.SetShaderParameter(SnowScaleMin, 0.5f);
        process.SetShaderParameter(SnowScaleMax, 1.25f);

        GpuParticles3D particles = new() {
            Name = "Snowfall",
            PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
            Amount = amount,
            Lifetime = 5.0,
            LocalCoords = false,
            FixedFps = 0,
            Emitting = false,
            ProcessMaterial = process,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.085f, 0.085f), Material = surface },
        };
        // Same 120 m bounds as rain, so flakes far from the emitter are still drawn.
        particles.VisibilityAabb = new Aabb(new Vector3(-60.0f, -60.0f, -60.0f), new Vector3(120.0f, 120.0f, 120.0f));
        return particles;
    }
}
