using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World;

/// <summary>
/// What the thing standing on the terrain is standing on, read from
/// <c>TerrainField.SurfaceBiome</c> rather than from a texture: how well a
/// wheel or a boot takes to it, and the mark and dust it leaves behind.
/// </summary>
public readonly record struct GroundSurface(
    SurfaceKind Kind,
    /// <summary>Multiplier on the car's wheel grip (0..1; 1 is dry road).</summary>
    float TyreGrip,
    /// <summary>Multiplier on the player's walking grip.</summary>
    float FootGrip,
    /// <summary>Multiplier on walking speed.</summary>
    float FootSpeed,
    /// <summary>Continuous drag a rolling body feels: sand eats the most, ice
    /// lets nothing stop. 0 on the road.</summary>
    float Rolling,
    /// <summary>The mark this surface takes.</summary>
    Color Mark,
    /// <summary>Opacity of that mark.</summary>
    float MarkOpacity,
    /// <summary>Whether the surface takes ruts.</summary>
    bool Ruts,
    float MarkMetres,
    /// <summary>The colour raised dust picks up here.</summary>
    Color DustTint,
    /// <summary>How much dust the surface raises.</summary>
    float Dustiness
) {
    /// <summary>Height above the ground beneath a point beyond which it counts
    /// as standing on something built on the ground.</summary>
    private const float StructureClearance = 0.3f;

    /// <summary>Multiplier on the stamina walking here spends, from the footing table's row
    /// for this kind of ground.</summary>
    public float FootStamina => FootingTable.Surface(Kind).Stamina;

    /// <summary>What the body is on: its <see cref="SurfaceKind"/>, and how well
    /// a wheel or a boot takes to it.</summary>
    public static GroundSurface At(Vector3 at, bool structures = true)
    {
        WorldRuntime world = WorldRuntime.Current;
        // With no world loaded every query answers plain dirt and skips the weather.
        if (world == null) return Of(SurfaceKind.Dirt);
        TerrainField field = world.Field;

        // A body this much over the ground beneath it is over something built
        // on it, whatever kind is under that. A caller that passes
        // structures: false trusts the ground under the call instead.
        GroundSurface surface;
        // Clearance is measured against the terrain height, so a body on a bridge or roof counts
        // as Structure even when a road or biome lies beneath it.
        if (structures && at.Y - world.HeightAt(at.X, at.Z) > StructureClearance)
        {
            surface = Of(SurfaceKind.Structure);
        }
        else if (RoadAt(field, at.X, at.Z) is SurfaceKind road)
        {
            surface = Of(road);
        }
        else
        {
            BiomeTable.Biome biome = field.SurfaceBiome(at.X, at.Z);
            // Only biome ground swaps in a biome dust tint; roads and structures keep the tint
            // from their kind's profile.
            surface = Of(KindOf(biome)) with { DustTint = DustOf(biome) };
        }

        WeatherManager weather = WeatherManager.Instance;
        // Without a weather manager the surface comes back dry and snow-free.
        if (weather == null) return surface;
        return Weathered(surface, weather.SurfaceWetness, weather.SnowCover);
    }

    /// <summary>Which <see cref="SurfaceKind"/> a biome's bare ground is.</summary>
    public static SurfaceKind KindOf(BiomeTable.Biome biome) =>
        biome switch
        {
            BiomeTable.Biome.Beach or BiomeTable.Biome.Desert => SurfaceKind.Sand,
            BiomeTable.Biome.Rock => SurfaceKind.Rock,
            BiomeTable.Biome.Snow => SurfaceKind.Snow,
            BiomeTable.Biome.Glacier => SurfaceKind.Ice,
            BiomeTable.Biome.Swamp => SurfaceKind.Mud,
            BiomeTable.Biome.Volcanic => SurfaceKind.Ash,
            BiomeTable.Biome.Meadow or BiomeTable.Biome.Plains
                or BiomeTable.Biome.Grassland or BiomeTable.Biome.Savanna => SurfaceKind.Grass,
            _ => SurfaceKind.Dirt,
        };

    /// <summary>The tint a wheel over a biome's bare ground raises.</summary>
    private static Color DustOf(BiomeTable.Biome biome) =>
        biome switch
        {
            BiomeTable.Biome.Beach or BiomeTable.Biome.Desert =>
                new(0.8f, 0.72f, 0.56f, 1f),
            BiomeTable.Biome.Savanna => new(0.74f, 0.63f, 0.47f, 1f),
            BiomeTable.Biome.Volcanic => new(0.34f, 0.32f, 0.3f, 1f),
            BiomeTable.Biome.Rock => new(0.62f, 0.6f, 0.57f, 1f),
            BiomeTable.Biome.Snow or BiomeTable.Biome.Glacier =>
                new(0.93f, 0.95f, 0.98f, 1f),
            BiomeTable.Biome.Tundra => new(0.62f, 0.6f, 0.55f, 1f),
            BiomeTable.Biome.Meadow or BiomeTable.Biome.Plains or BiomeTable.Biome.Grassland =>
                new(0.6f, 0.54f, 0.43f, 1f),
            BiomeTable.Biome.Swamp => new(0.36f, 0.33f, 0.27f, 1f),
            BiomeTable.Biome.Rainforest => new(0.44f, 0.38f, 0.3f, 1f),
            _ => new(0.48f, 0.42f, 0.33f, 1f),
        };

    /// <summary>
    /// Any kind not listed, Ice among them, falls to the last arm, which has the lowest grip (0.16
    /// tyre, 0.15 foot) and no rolling drag. Asphalt has no arm of its own and so gets these values
    /// as well.
    /// </summary>
    public static GroundSurface Of(SurfaceKind kind) =>
        kind switch
        {
            SurfaceKind.Tarmac => new(kind, 1f, 1f, 1f, 0f,
                new(0.22f, 0.22f, 0.22f, 1f), 0.75f, false, 70f, new(0.55f, 0.55f, 0.55f, 1f), 0.15f),
            SurfaceKind.Structure => new(kind, 0.95f, 1f, 1f, 0f,
                new(0.4f, 0.38f, 0.36f, 1f), 0.5f, false, 50f, new(0.55f, 0.5f, 0.45f, 1f), 0.1f),
            SurfaceKind.Rock => new(kind, 0.88f, 0.95f, 0.97f, 0.004f,
                new(0.36f, 0.36f, 0.36f, 1f), 0.4f, false, 50f, new(0.62f, 0.6f, 0.57f, 1f), 0.6f),
            SurfaceKind.Gravel => new(kind, 0.76f, 0.92f, 0.97f, 0.012f,
                new(0.55f, 0.53f, 0.5f, 1f), 0.75f, true, 45f, new(0.62f, 0.58f, 0.52f, 1f), 0.85f),
            SurfaceKind.Grass => new(kind, 0.7f, 0.92f, 1f, 0.014f,
                new(0.48f, 0.56f, 0.38f, 1f), 0.8f, true, 35f, new(0.6f, 0.54f, 0.43f, 1f), 0.55f),
            SurfaceKind.Dirt => new(kind, 0.72f, 0.92f, 0.98f, 0.016f,
                new(0.48f, 0.43f, 0.38f, 1f), 0.8f, true, 40f, new(0.48f, 0.42f, 0.33f, 1f), 0.4f),
            SurfaceKind.Sand => new(kind, 0.58f, 0.78f, 0.84f, 0.055f,
                new(0.62f, 0.56f, 0.5f, 1f), 0.85f, true, 45f, new(0.8f, 0.72f, 0.56f, 1f), 1f),
            SurfaceKind.Mud => new(kind, 0.48f, 0.7f, 0.8f, 0.045f,
                new(0.34f, 0.3f, 0.27f, 1f), 0.9f, true, 50f, new(0.36f, 0.33f, 0.27f, 1f), 0.1f),
            SurfaceKind.Ash => new(kind, 0.64f, 0.84f, 0.9f, 0.03f,
                new(0.42f, 0.4f, 0.4f, 1f), 0.85f, true, 45f, new(0.34f, 0.32f, 0.3f, 1f), 0.9f),
            SurfaceKind.Snow => new(kind, 0.42f, 0.66f, 0.82f, 0.035f,
                new(0.6f, 0.68f, 0.8f, 1f), 0.85f, true, 60f, new(0.93f, 0.95f, 0.98f, 1f), 0.9f),
            _ => new(kind, 0.16f, 0.15f, 0.95f, 0f,
                new(0.85f, 0.9f, 0.95f, 1f), 0.4f, false, 30f, new(0.88f, 0.92f, 0.96f, 1f), 0.3f),
        };

    /// <summary>
    /// The same place as <paramref name="surface"/> under the current weather:
    /// what rain does to the ground, and what lying snow does. Pure, so any
    /// probe reports the same thing the simulation acts on.
    /// </summary>
    public static GroundSurface Weathered(
        GroundSurface surface, float wetness, float snowCover
    )
    {
        // Rain only ever lowers grip and dust; ice is left as it is, so a wet glacier reads the
        // same as a dry one. At wetness 1, dirt grip 0.72 becomes 0.72 × 0.65 = 0.468.
        float wet = Mathf.Clamp(wetness, 0f, 1f);
        if (wet > 0f && surface.Kind != SurfaceKind.Ice)
        {
            // Earth that rain turns to mud moves toward the mud profile; paving, rock, sand and
            // the rest only lose grip and dust.
            bool becomesMud = surface.Kind is SurfaceKind.Grass or SurfaceKind.Dirt or SurfaceKind.Mud;
            GroundSurface target = Of(SurfaceKind.Mud);
            surface = surface with
            {
                // Wet earth under the wheel, more than wet paving.
                TyreGrip = surface.TyreGrip * (1f - (becomesMud ? 0.35f : 0.3f) * wet),
                FootGrip = surface.FootGrip * (1f - 0.2f * wet),
                Rolling = becomesMud
                    ? Mathf.Lerp(surface.Rolling, target.Rolling, wet * 0.7f)
                    : surface.Rolling,
                Mark = becomesMud ? surface.Mark.Lerp(target.Mark, wet * 0.7f) : surface.Mark,
                // A track in mud stands out more; elsewhere it blends in more.
                MarkOpacity = becomesMud
                    ? Mathf.Lerp(surface.MarkOpacity, target.MarkOpacity, wet)
                    : surface.MarkOpacity * (1f - 0.5f * wet),
                Ruts = surface.Ruts || becomesMud,
                Dustiness = surface.Dustiness * (1f - 0.85f * wet),
            };
        }

        float cover = Mathf.Clamp(snowCover, 0f, 1f);
        // Below 5% cover snow changes nothing. Structures and ice keep their own profile under any
        // cover.
        if (cover > 0.05f && surface.Kind is not (SurfaceKind.Ice or SurfaceKind.Structure))
        {
            GroundSurface target = Of(SurfaceKind.Snow);
            // Each field is lerped toward snow by cover, so at cover 1 the result is snow's values
            // apart from ruts. A tarmac road at cover 0.5 gives grip 1 → 0.71, and its kind only
            // becomes Snow above 0.5.
            surface = surface with
            {
                Kind = cover > 0.5f ? SurfaceKind.Snow : surface.Kind,
                TyreGrip = Mathf.Lerp(surface.TyreGrip, target.TyreGrip, cover),
                FootGrip = Mathf.Lerp(surface.FootGrip, target.FootGrip, cover),
                FootSpeed = Mathf.Lerp(surface.FootSpeed, target.FootSpeed, cover),
                Rolling = Mathf.Lerp(surface.Rolling, target.Rolling, cover),
                Mark = surface.Mark.Lerp(target.Mark, cover),
                MarkOpacity = Mathf.Lerp(surface.MarkOpacity, target.MarkOpacity, cover),
                Ruts = surface.Ruts || cover > 0.3f,
                MarkMetres = Mathf.Lerp(surface.MarkMetres, target.MarkMetres, cover),
                DustTint = surface.DustTint.Lerp(target.DustTint, cover),
                Dustiness = Mathf.Lerp(surface.Dustiness, target.Dustiness, cover),
            };
        }
        return surface;
    }

    /// <summary>Width beyond the paved half-width that still reads as the
    /// road's gravel shoulder.</summary>
    private const float ShoulderBreadth = 0.9f;

    /// <summary>Which road <see cref="SurfaceKind"/> a point is on, going
    /// through the road's own ribbon; null off the road.</summary>
    private static SurfaceKind? RoadAt(TerrainField field, float x, float z)
    {
        // A half-width of zero or less means no road ribbon here.
        RoadPaint here = field.Civil.Paint(x, z, 1f);
        if (here.HalfWidth <= 0f) return null;
        // Distance to the centre line counts the same on either side.
        float i = Mathf.Abs(here.Lateral);
        // Inside the paved half-width the sign of Along picks the kind: zero or more is Tarmac,
        // below zero Gravel.
        if (i <= here.HalfWidth) return here.Along >= 0f ? SurfaceKind.Tarmac : SurfaceKind.Gravel;
        // With a half-width of 4, a point 4.5 from the centre is on Gravel shoulder and one at 5
        // is off the road.
        return i <= here.HalfWidth + ShoulderBreadth ? SurfaceKind.Gravel : null;
    }
}
