using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>How a body of water shows the world, decided by what kind it is and what it is doing.
/// Sea and river run cool and clear; a lake runs warm, brighter thanks to the sun lying on its
/// still surface, and dimmer still in rain. The numbers are one place, because the ocean shader
/// and the oceanographer must not disagree about how far down there is.</summary>
public static class WaterClarity
{
    /// <summary>Water at rest holds this much through it; beyond, you cannot see it for what it is.</summary>
    public const float SiltDepth = 6f;

    /// <summary>The length scale over which the ground stops being visible from the surface.</summary>
    public const float BedReach = 6f;

    /// <summary>The most of the colour that you see is the ground, and only in water that is still.
    /// Moving water scatters what it passes through; this is the ceiling the shader also clamps to.</summary>
    public const float MaxBedShare = 0.7f;

    /// <summary>How clear the clear water is: the share of what is beneath you that appears in the
    /// middle of a lake. The world around it is darker land, so the eye reads it as bright.</summary>
    public const float BedGain = 0.6f;

    /// <summary>The colour the shallow bed is lit to.</summary>
    /// <remarks>Lighter the warmer the summer, and darker where the ground is bare rock.</remarks>
    public static Color SeabedColour(float rockiness, float warmth)
    {
        var sand = new Color(0.78f, 0.69f, 0.58f);
        var sunbaked = new Color(0.9f, 0.86f, 0.74f);
        var stone = new Color(0.3f, 0.33f, 0.27f);
        var noon = new Color(0.55f, 0.5f, 0.44f);

        var summer = Mathf.Clamp(warmth, 0f, 1f);
        // Warmth picks a point between the cool and sunbaked tones on both sand and rock, then
        // rockiness blends the two. Warmth 0.5 with rockiness 0 gives (0.84, 0.775, 0.66).
        var bed = sand.Lerp(sunbaked, summer);
        var rock = stone.Lerp(noon, summer);
        return bed.Lerp(rock, Mathf.Clamp(rockiness, 0f, 1f));
    }

    /// <summary>The turbid end — mud and clay. Stirred up by flow and by depth, not by the heat.</summary>
    public static Color SiltColour(Color land) => new Color(land.R * 0.55f, land.G * 0.55f, land.B * 0.5f, 1f);

    /// <summary>The tint that shows through a body of water over its bed, and how much is the bed at
    /// all — 0 where it is too shallow to have a column, which is how a shore knows there is no bottom
    /// to show.</summary>
    public static (Color tint, float bedShare) BedGlow(
        WaterClarityValues clarity, float warmth, Color bed, float column, float eyeAboveBed)
    {
        // A column of 5 cm or less returns the bed unchanged with share 0, so a shore blends in no
        // bed.
        if (column <= 0.05f) return (bed, 0f);

        // Warmth 1 leaves 72% of the murkiness, so warmer water reads clearer.
        var murkiness = clarity.Murkiness * Mathf.Lerp(1f, 0.72f, Mathf.Clamp(warmth, 0f, 1f));
        // An eye below the bed counts as zero, which keeps the path at least as long as the column
        // and the share at most MaxBedShare.
        var eye = Mathf.Max(eyeAboveBed, 0f);
        // The path the light actually travels up to the eye, not just its depth at the bilayer.
        var path = column + eye;
        // Each channel fades on its own. Sea red (0.42) at murkiness 1 over a 2 m path gives
        // exp(-0.84) ≈ 0.43, and times BedGain that is about 0.26 of the bed's red.
        var thickness = clarity.Absorption * murkiness * path;
        var tint = new Color(
            bed.R * Mathf.Exp(-(float)thickness.X) * BedGain,
            bed.G * Mathf.Exp(-(float)thickness.Y) * BedGain,
            bed.B * Mathf.Exp(-(float)thickness.Z) * BedGain,
            1f);
        // The share falls only with eye height, never with column: 0.7 at the surface and about
        // 0.26 at 6 m up.
        var share = MaxBedShare * Mathf.Exp(-eye / BedReach);
        return (tint, share);
    }

    /// <summary>How the clean water is held here. Sea is bright and pale; a river carries what the
    /// rain has washed in and is the dullest of the lot; a lagoon is warm and light.</summary>
    public static WaterClarityValues For(WaterKind kind, float windMs, float rainMmH, float depthMetres)
    {
        // A thin wash before standing water has built up, but one that is still there: the rain
        // you are standing in has to be visible.
        var rain = Mathf.Clamp(rainMmH / 8f, 0f, 1f);

        // Any kind but Sea and River takes the lagoon values. MaxBedShare and BedGain also scale
        // sea wind and river depth turbidity here, so changing them moves these too. Rain
        // saturates at 8 mm/h. Sea turbidity runs from 0.8 to 1.7, and river turbidity reaches
        // 6.72 at full rain and 6 m depth.
        return kind switch
        {
            // Wind-driven, and what blows in stains the sea where it can catch the light.
            WaterKind.Sea => new WaterClarityValues(
                Absorption: new Vector3(0.42f, 0.075f, 0.04f),
                Murk: new Color(0.04f, 0.21f, 0.34f, 1f),
                Murkiness: 0.8f + Mathf.Clamp(windMs / 20f, 0f, 1f) * MaxBedShare
                                    + rain * 0.2f,
                GodRays: (1f - rain * 0.5f) * 0.3f,
                CausticsStrength: 0.5f,
                CausticsDistance: 50f),

            // Shallow, mineral, and darker than the sea.
            WaterKind.River => new WaterClarityValues(
                Absorption: new Vector3(0.4f, 0.17f, 0.24f),
                Murk: new Color(0.13f, 0.16f, 0.09f, 1f),
                Murkiness: (2.2f + rain * 2f) * (1f + Mathf.Clamp(depthMetres / BedReach, 0f, 1f) * BedGain),
                GodRays: 0.06f,
                CausticsStrength: 0.2f,
                CausticsDistance: 12f),

            // Jungle lagoon — warm, brighter thanks to the sun on still warm water, touch more
            // mist over the first ruler of depth.
            _ => new WaterClarityValues(
                Absorption: new Vector3(0.4f, 0.11f, 0.12f),
                Murk: new Color(0.05f, 0.17f, 0.12f, 1f),
                Murkiness: (1.4f + rain * 0.8f) * (1f + Mathf.Clamp(depthMetres / BedReach, 0f, 1f) * 0.4f),
                GodRays: 0.14f,
                CausticsStrength: 0.35f,
                CausticsDistance: 25f),
        };
    }
}
