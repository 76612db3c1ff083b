using System;
using Godot;

namespace Zalteno.Core.App;

/// <summary>
/// The graphics options and the quality presets: the one place that says what
/// "Ultra" or "Low" means and turns the settings into renderer state.
/// </summary>
/// <remarks>
/// <para>The shadow filter is re-applied at run time, because it depends on whether TAA is in use.</para>
/// </remarks>
public static class GraphicsSettings
{
    /// <summary>What the graphics menu calls itself once the numbers stop matching a preset.</summary>
    public const string Custom = "custom";

    /// <summary>Lowest to highest. The menu's Preset shortcut reads this.</summary>
    public static readonly string[] Presets = ["low", "medium", "high", "ultra"];

    /// <summary>How picture detail is restored when the image is not rendered at full size.</summary>
    public static readonly string[] Upscalers = ["off", "fsr1", "fsr2", "metalfx_spatial", "metalfx_temporal"];

    /// <summary>Whether the image is rendered at full size; only FSR 1 renders below it.</summary>
    public static bool IsNative(string upscaler) => upscaler != "fsr1";

    /// <summary>
    /// The anti-aliasing modes the menu offers.
    /// </summary>
    /// <remarks>
    /// <para>Without TAA the soft shadow filter gives way to hard shadows. The two are set together in
    /// <see cref="ApplyViewport"/> and <see cref="UpdateTemporalAa"/>.</para>
    /// <para>"smaa" stays the saved name of the sharp mode, which renders with FXAA.</para>
    /// </remarks>
    public static readonly string[] AntiAliasModes = ["taa", "smaa", "ghost"];

    /// <summary>
    /// Lowest to highest. Switches that take a level fall to their top setting for an unlisted
    /// name.
    /// </summary>
    public static readonly string[] Levels = ["low", "medium", "high", "ultra"];

    /// <summary>Plant mesh detail. Linked to shadows, so not offered as its own switch.</summary>
    public static readonly string[] VegetationLevels = ["low", "medium", "high"];

    /// <summary>
    /// Nearest to farthest. "long" and any unlisted name mean no limit, so FogVisibility is also
    /// infinite; "medium" gives 2800 m and fog at 2240 m.
    /// </summary>
    public static readonly string[] DrawDistances = ["minimal", "short", "medium", "long"];

    /// <summary>The graphics options a preset calls for.</summary>
    public static Values PresetValues(string preset) => preset switch
    {
        //     upscaler   scale  shadows    sdfgi   ssil    ssao    ssr    glow   shafts  clouds   veg      draw
        "low" => new Values("fsr1", 0.67f, "low", false, false, false, false, true, true, "low", "low", "short"),
        "medium" => new Values("off", 1f, "medium", false, false, true, false, true, true, "medium", "medium", "long"),
        "ultra" => new Values("off", 1f, "ultra", true, true, true, true, true, true, "ultra", "high", "long"),
        _ => new Values("off", 1f, "high", true, false, true, true, true, true, "high", "high", "long"),
    };

    /// <summary>
    /// The graphics the player is using right now, whether or not a preset put them there.
    /// </summary>
    public static Values Current => new(
        GameSettings.Upscaler,
        IsNative(GameSettings.Upscaler) ? 1f : GameSettings.RenderScale,
        GameSettings.ShadowQuality,
        GameSettings.Sdfgi,
        GameSettings.Ssil,
        GameSettings.Ssao,
        GameSettings.Ssr,
        GameSettings.Glow,
        GameSettings.LightShafts,
        GameSettings.CloudQuality,
        GameSettings.GrassQuality,
        GameSettings.DrawDistance);

    /// <summary>Writes every graphics option a preset decides and records what it was named.</summary>
    /// <param name="preset">The preset's name, so the menu can say so.</param>
    /// <param name="v">The values the preset calls for.</param>
    public static void Store(string preset, Values v)
    {
        // The name is stored as given, including Custom. Ultra-only GI, dry SSR, mesh LOD and
        // SDFGI cascades read it. Anti-aliasing is not part of a preset and is left as it was.
        GameSettings.GraphicsPreset = preset;
        GameSettings.Upscaler = v.Upscaler;
        GameSettings.RenderScale = v.RenderScale;
        GameSettings.ShadowQuality = v.Shadows;
        GameSettings.Sdfgi = v.Sdfgi;
        GameSettings.Ssil = v.Ssil;
        GameSettings.Ssao = v.Ssao;
        GameSettings.Ssr = v.Ssr;
        GameSettings.Glow = v.Glow;
        GameSettings.LightShafts = v.LightShafts;
        GameSettings.CloudQuality = v.Clouds;
        GameSettings.GrassQuality = v.Vegetation;
        GameSettings.DrawDistance = v.DrawDistance;
    }

    /// <summary>The preset these values are, or <see cref="Custom"/> if they are none of them.</summary>
    /// <remarks>
    /// <c>RenderScale</c> is compared within 0.01 rather than exactly.
    /// </remarks>
    public static string PresetFor(Values v)
    {
        // The first preset that matches wins, checked from lowest to highest.
        foreach (string preset in Presets)
        {
            Values p = PresetValues(preset);
            // The scale is zeroed on both sides so record equality checks every other field, and
            // the scale is then compared within 0.01: 0.666 still counts as Low's 0.67, while 0.7
            // makes it Custom.
            if ((p with { RenderScale = 0f }) == (v with { RenderScale = 0f }) && Mathf.IsEqualApprox(p.RenderScale, v.RenderScale, 0.01f))
                return preset;
        }
        return Custom;
    }

    /// <summary>
    /// This follows the recorded preset name, not the option values, so a hand-made set matching
    /// Ultra only counts once it is stored under that name.
    /// </summary>
    static bool Ultra => GameSettings.GraphicsPreset == "ultra";

    /// <summary>The mesh LOD threshold, in pixels, for the chosen preset.</summary>
    static float MeshLodPixels => GameSettings.GraphicsPreset switch
    {
        "ultra" => 1f,
        "medium" => 3f,
        "low" => 4f,
        _ => 2f,
    };

    /// <summary>
    /// The distance in metres a draw-distance level stands for; the longest has no limit.
    /// </summary>
    public static float DrawDistanceMetres(string level) => level switch
    {
        "minimal" => 450f,
        "short" => 1100f,
        "medium" => 2800f,
        _ => Mathf.Inf,
    };

    /// <summary>The draw distance actually in force, in metres.</summary>
    public static float DrawDistance { get; private set; } = DrawDistanceMetres("long");

    /// <summary>The atmosphere's visibility, in metres, for the current draw distance.</summary>
    public static float FogVisibility => DrawDistance * 0.8f;

    /// <summary>
    /// Both are false until ApplyEnvironment runs, so SsrWanted is false until then.
    /// </summary>
    private static bool _ssr, _ssrWhenDry;

    /// <summary>Whether screen-space reflections are wanted at this wetness.</summary>
    /// <param name="wetness">0 dry … 1 saturated.</param>
    public static bool SsrWanted(float wetness) => _ssr && (_ssrWhenDry || wetness > 0.02f);

    /// <summary>
    /// Whether the anti-aliasing was forced from the command line, and to what:
    /// <c>--aa=taa</c> or <c>--aa=smaa</c> (FXAA).
    /// </summary>
    static readonly bool? ForcedTaa = ReadForcedTaa();

    /// <summary>
    /// <c>--aa=flip</c>: switch between TAA and FXAA every two seconds, and print the frame times
    /// just after each switch and the worst frame between switches.
    /// </summary>
    static bool _flip;
    /// <summary>
    /// Zero means there has been no switch yet.
    /// </summary>
    static ulong _flipFrame;
    /// <summary>
    /// Seconds, like delta.
    /// </summary>
    static double _flipWorstOther;

    /// <summary>
    /// Whether TAA is wanted this frame; flip mode decides it per frame rather than once.
    /// </summary>
    public static bool TaaActive => _taaWanted;

    static bool _taaWanted;

    static bool? ReadForcedTaa()
    {
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            if (arg == "--aa=taa") return true;
            if (arg == "--aa=smaa") return false;
            // _flip has no initializer of its own; one written after ForcedTaa's would run later
            // and undo this. Flip is only seen if it comes before any --aa=taa or --aa=smaa,
            // because those return at once.
            if (arg == "--aa=flip") _flip = true;
        }
        return null;
    }

    static bool _hardShadows;
    static bool _taaChosen;

    /// <summary>Whether shadows are drawn hard: whenever TAA is not in use.</summary>
    public static bool HardShadowsWanted(bool taaChosen) => !(ForcedTaa ?? taaChosen);

    /// <summary>Keeps the viewport's TAA and the shadow filter in step with what is wanted this frame.</summary>
    public static void UpdateTemporalAa(Viewport root, double delta)
    {
        // A missing viewport leaves both TAA and the shadow filter as they were.
        if (root == null) return;

        // Flip mode outranks a forced mode, which outranks the menu choice.
        bool taa = _flip ? FlipStep(delta) : ForcedTaa ?? _taaChosen;
        _taaWanted = taa;
        // Exactly one of TAA and FXAA is ever on, and both are written only when TAA changes.
        if (root.UseTaa != taa)
        {
            root.UseTaa = taa;
            root.ScreenSpaceAA = taa ? Viewport.ScreenSpaceAAEnum.Disabled : Viewport.ScreenSpaceAAEnum.Fxaa;
        }

        // Outside flip mode this gives the same answer as the TAA decision above, since both
        // resolve the forced mode before the menu choice.
        bool hard = _flip ? !taa : HardShadowsWanted(_taaChosen);
        // The filter is renderer-wide, so it is re-applied only when the hard/soft choice actually
        // changes.
        if (hard != _hardShadows)
        {
            _hardShadows = hard;
            ApplyShadowFilter();
        }
    }

    static bool FlipStep(double delta)
    {
        ulong frame = Engine.GetProcessFrames();
        // _flipFrame is always an earlier frame, so this cannot wrap. Frames 1 to 4 after a switch
        // are printed one by one. Later frames feed the worst-frame figure. The switch frame
        // itself is neither printed nor counted.
        ulong sinceSwitch = frame - _flipFrame;
        if (_flipFrame != 0 && sinceSwitch >= 1 && sinceSwitch <= 4)
            GD.Print($"AAFLIP +{sinceSwitch} {delta * 1000:F1} ms");
        else if (sinceSwitch > 4)
            _flipWorstOther = Math.Max(_flipWorstOther, delta);

        // Two-second phases of engine uptime: 0–1999 ms is TAA, 2000–3999 ms is FXAA, 4000 ms is
        // TAA again. The first phase may therefore be shorter than two seconds.
        bool taa = Time.GetTicksMsec() / 2000 % 2 == 0;
        // _taaWanted still holds last frame's choice here, because the caller stores this frame's
        // value only after the return.
        if (taa != _taaWanted)
        {
            GD.Print($"AAFLIP -> {(taa ? "TAA" : "FXAA")}  worst frame between switches {_flipWorstOther * 1000:F1} ms");
            _flipWorstOther = 0;
            _flipFrame = frame;
        }
        return taa;
    }

    /// <summary>The shadow filter for a shadow level, or hard shadows when asked for.</summary>
    public static RenderingServer.ShadowQuality ShadowFilter(string level, bool hard) =>
        hard ? RenderingServer.ShadowQuality.Hard : SoftFilter(level);

    static void ApplyShadowFilter()
    {
        // One filter serves both directional and positional lights.
        RenderingServer.ShadowQuality filter = ShadowFilter(GameSettings.ShadowQuality, _hardShadows);
        RenderingServer.DirectionalSoftShadowFilterSetQuality(filter);
        RenderingServer.PositionalSoftShadowFilterSetQuality(filter);
    }

    /// <summary>Writes the upscaler, shadow quality and temporal anti-aliasing into the renderer.</summary>
    /// <remarks>
    /// <para>The shadow atlas size and the shadow filter are renderer-wide settings rather than properties of any one light.</para>
    /// </remarks>
    public static void ApplyViewport(Viewport root)
    {
        // ApplyEnvironment's shadow cap and FogVisibility read this, so they see a new draw
        // distance only after this runs.
        DrawDistance = DrawDistanceMetres(GameSettings.DrawDistance);

        string upscaler = GameSettings.Upscaler;
        // Only fsr1 gets FSR. Every other upscaler, fsr2 and the MetalFX ones included, is set to
        // bilinear at full scale here.
        root.Scaling3DMode = upscaler == "fsr1" ? Viewport.Scaling3DModeEnum.Fsr : Viewport.Scaling3DModeEnum.Bilinear;
        root.Scaling3DScale = IsNative(upscaler) ? 1f : GameSettings.RenderScale;
        root.FsrSharpness = 0.2f;

        _taaChosen = GameSettings.AntiAliasing == "taa";
        // When forced or flipping, the per-frame choice is left to UpdateTemporalAa.
        if (!ForcedTaa.HasValue && !_flip) _taaWanted = _taaChosen;
        // This is resynced so that UpdateTemporalAa's change check starts from the state applied
        // below.
        _hardShadows = _flip ? !_taaWanted : HardShadowsWanted(_taaChosen);
        root.UseTaa = _taaWanted;
        root.ScreenSpaceAA = _taaWanted ? Viewport.ScreenSpaceAAEnum.Disabled : Viewport.ScreenSpaceAAEnum.Fxaa;
        // Anti-aliasing comes only from TAA or FXAA.
        root.Msaa3D = Viewport.Msaa.Disabled;

        // Full-resolution GI at Ultra, half below.
        RenderingServer.GISetUseHalfResolution(!Ultra);

        // Custom and any unlisted name get 2 px, the same as High.
        root.MeshLodThreshold = MeshLodPixels;

        int atlas = GameSettings.ShadowQuality switch
        {
            "low" => 2048,
            "medium" => 2048,
            "high" => 4096,
            _ => 8192,
        };
        // Low and Medium share 2048; High gets 4096; Ultra and any unlisted level get 8192. The
        // true asks for a 16-bit atlas.
        RenderingServer.DirectionalShadowAtlasSetSize(atlas, true);
        // The shadow level may have changed even if TAA did not, so the filter is re-applied every
        // time.
        ApplyShadowFilter();
    }

    /// <summary>
    /// The soft filter a shadow level asks for.
    /// </summary>
    public static RenderingServer.ShadowQuality SoftFilter(string level) => level switch
    {
        "low" => RenderingServer.ShadowQuality.SoftLow,
        "medium" => RenderingServer.ShadowQuality.SoftMedium,
        "high" => RenderingServer.ShadowQuality.SoftHigh,
        _ => RenderingServer.ShadowQuality.SoftUltra,
    };

    /// <summary>The shadow step for a shadow level: 0.04 at Low and Medium, none above.</summary>
    public static float ShadowStepFor(string level) => level is "low" or "medium" ? 0.04f : 0f;

    /// <summary>
    /// Distance at which leaf cards stop casting shadow on their own.
    /// </summary>
    public static float LeafShadowRange => LeafShadowRangeFor(GameSettings.ShadowQuality);

    /// <summary>Leaf-card shadow cut-off for a given shadow level, for comparison.</summary>
    public static float LeafShadowRangeFor(string level) => level switch
    {
        "low" => 0f,
        "medium" => 45f,
        "high" => 80f,
        _ => 90f,
    };

    /// <summary>Bush shadow cut-off. Shorter than leaf cards: there are many more of them.</summary>
    public static float BushShadowRange => BushShadowRangeFor(GameSettings.ShadowQuality);

    /// <summary>Bush shadow cut-off for a given shadow level.</summary>
    public static float BushShadowRangeFor(string level) => level switch
    {
        "low" => 0f,
        "medium" => 30f,
        "high" => 45f,
        _ => 60f,
    };

    /// <summary>
    /// SDFGI's smallest cell size and cascade count for a preset: finer cells and one more cascade at Ultra.
    /// </summary>
    public static (float cell, int cascades) SdfgiCascades(string preset) =>
        preset == "ultra" ? (0.2f, 4) : (0.4f, 3);

    /// <summary>
    /// Writes the environment's GI, ambient occlusion, reflections, glow and cloud detail, and the sun's shadow set-up.
    /// </summary>
    public static void ApplyEnvironment(Godot.Environment env, DirectionalLight3D sun)
    {
        if (env != null)
        {
            env.SdfgiEnabled = GameSettings.Sdfgi;
            // Anything but the name "ultra", Custom included, gets the coarser cells.
            var (cell, cascades) = SdfgiCascades(GameSettings.GraphicsPreset);
            if (!Mathf.IsEqualApprox(env.SdfgiMinCellSize, cell)) env.SdfgiMinCellSize = cell;
            if (env.SdfgiCascades != cascades) env.SdfgiCascades = cascades;
            env.SsilEnabled = GameSettings.Ssil;
            env.SsaoEnabled = GameSettings.Ssao;
            _ssr = GameSettings.Ssr;
            // At Ultra, SSR is on even when dry. Below Ultra it is left off here, and SsrWanted
            // reports it only above 0.02 wetness.
            _ssrWhenDry = Ultra;
            env.SsrEnabled = _ssr && _ssrWhenDry;
            env.GlowEnabled = GameSettings.Glow;

            if (env.Sky?.SkyMaterial is ShaderMaterial sky)
            {
                // Any unlisted cloud level gets the top step counts.
                var (cloudSteps, cloudLightSteps) = GameSettings.CloudQuality switch
                {
                    "low" => (16, 3),
                    "medium" => (24, 4),
                    "high" => (32, 5),
                    _ => (44, 6),
                };
                sky.SetShaderParameter("cloud_steps", cloudSteps);
                sky.SetShaderParameter("cloud_light_steps", cloudLightSteps);
            }
        }
        if (sun != null)
        {
            // With an angular size of zero, softness comes only from the filter and the blur.
            sun.LightAngularDistance = 0;
            sun.DirectionalShadowBlendSplits = true;
            sun.DirectionalShadowPancakeSize = 10;
            sun.ShadowBias = 0.02f;
            sun.ShadowNormalBias = 0.8f;
            sun.ShadowBlur = GameSettings.ShadowQuality == "low" ? 1.5f : 1f;
            // Splits are fractions of the max distance: High's first split is at 0.04 × 400 = 16
            // m, and Low's is at 0.12 × 150 = 18 m.
            switch (GameSettings.ShadowQuality)
            {
                case "low":
                    sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits;
                    sun.DirectionalShadowMaxDistance = 150;
                    sun.DirectionalShadowSplit1 = 0.12f;
                    break;
                case "medium":
                    sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits;
                    sun.DirectionalShadowMaxDistance = 250;
                    sun.DirectionalShadowSplit1 = 0.07f;
                    break;
                case "high":
                    sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel4Splits;
                    sun.DirectionalShadowMaxDistance = 400;
                    sun.DirectionalShadowSplit1 = 0.04f;
                    sun.DirectionalShadowSplit2 = 0.14f;
                    sun.DirectionalShadowSplit3 = 0.42f;
                    break;
                // Any unlisted level gets the Ultra set-up, as in the other shadow switches.
                default:
                    sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel4Splits;
                    sun.DirectionalShadowMaxDistance = 500;
                    sun.DirectionalShadowSplit1 = 0.035f;
                    sun.DirectionalShadowSplit2 = 0.13f;
                    sun.DirectionalShadowSplit3 = 0.4f;
                    break;
            }
            // Never shadow beyond the draw distance, with a floor of 120 m.
            sun.DirectionalShadowMaxDistance = Mathf.Min(sun.DirectionalShadowMaxDistance, Mathf.Max(DrawDistance, 120f));
        }
    }

    /// <summary>The graphics-option values a preset decides. Compared as a unit.</summary>
    public readonly record struct Values(
        string Upscaler,
        float RenderScale,
        string Shadows,
        bool Sdfgi,
        bool Ssil,
        bool Ssao,
        bool Ssr,
        bool Glow,
        bool LightShafts,
        string Clouds,
        string Vegetation,
        string DrawDistance);
}
