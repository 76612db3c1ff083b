using Godot;

namespace Zalteno.Core.Items;

/// <summary>
/// How a weapon is aimed: the kinds of sight the game knows, the zoom each one gives, and the
/// colour of its reticle. Read out of a weapon stat block's <c>"sight"</c> object; an unknown
/// kind, or no block at all, falls back to iron sights.
/// </summary>
public sealed record SightSpec
{
    /// <summary>
    /// Returned as-is when there is no sight block, and used as the base for unknown kinds.
    /// </summary>
    public static readonly SightSpec Irons = new()
    {
        Kind = SightKind.Irons,
        Zoom = 1.25f,
        Lens = 0f,
        EyeRelief = 0f,
    };

    /// <summary>The clip distance, in metres, a scope uses.</summary>
    public const float ScopeClip = 0.25f;

    public SightKind Kind { get; init; }

    /// <summary>The field-of-view divisor this sight gives; 1 is a naked eye.</summary>
    public float Zoom { get; init; } = 1f;

    /// <summary>The colour of the reticle the player looks through.</summary>
    public Color Reticle { get; init; } = new(1f, 0.2f, 0.15f, 1f);

    /// <summary>The lens value of the sight, between 0 and 0.5 when read from data.</summary>
    public float Lens { get; init; } = 0.2f;

    /// <summary>Metres between the eye and the sight.</summary>
    public float EyeRelief { get; init; }

    /// <summary>Metres above the axis the eye lines up.</summary>
    public float EyeLift { get; init; }

    /// <summary>Clip distance, in metres, while aiming through the sight.</summary>
    public float Clip { get; init; } = ScopeClip;

    /// <summary>True when the sight draws a screen-filling lens; only a scope does.</summary>
    public bool HasOverlay => Kind == SightKind.Scope;

    public static SightSpec From(Godot.Collections.Dictionary firearm)
    {
        if (!firearm.TryGetValue("sight", out Variant raw) || raw.VariantType != Variant.Type.Dictionary)
        {
            return Irons;
        }
        Godot.Collections.Dictionary data = raw.AsGodotDictionary();
        // The type is lowercased before matching, so "Red_Dot" works. A missing type reads as iron
        // sights.
        string kind = data.TryGetValue("type", out Variant type) ? type.AsString().ToLowerInvariant() : "irons";
        SightSpec preset = kind switch
        {
            "red_dot" or "reddot" or "reflex" or "kobra" => new SightSpec
            {
                Kind = SightKind.RedDot,
                Zoom = 1.35f,
                Lens = 0f,
                EyeRelief = 0.1f,
            },
            "holo" or "holographic" => new SightSpec
            {
                Kind = SightKind.Holo,
                Zoom = 1.35f,
                Lens = 0f,
                EyeRelief = 0.1f,
            },
            "sniper" or "scope" or "prism" => new SightSpec
            {
                Kind = SightKind.Scope,
                Zoom = 4f,
                Lens = 0.42f,
                EyeRelief = 75f / 1000f,
                Clip = ScopeClip,
                Reticle = new Color(0.03f, 0.03f, 0.03f),
            },
            "irons" or "iron" => Irons,
            _ => Irons,
        };
        // Record equality compares values, so this catches the fallback branch. The warning is
        // raised only for names not in the irons list.
        if (preset == Irons && kind is not ("irons" or "iron"))
        {
            GD.PushWarning($"[items] unknown sight type '{kind}'");
        }
        // Each key in the block overrides the preset within its clamp. For example, "zoom": 30
        // gives 20 and "zoom": 0.5 gives 1. The reticle changes only for a valid HTML colour
        // string.
        return preset with
        {
            Zoom = data.TryGetValue("zoom", out Variant zoom) ? Mathf.Clamp((float)zoom.AsDouble(), 1f, 20f) : preset.Zoom,
            Lens = data.TryGetValue("lens", out Variant lens) ? Mathf.Clamp((float)lens.AsDouble(), 0f, 0.5f) : preset.Lens,
            EyeRelief = data.TryGetValue("eye_relief", out Variant relief) ? Mathf.Clamp((float)relief.AsDouble(), 0f, 0.5f) : preset.EyeRelief,
            EyeLift = data.TryGetValue("eye_lift", out Variant lift) ? Mathf.Clamp((float)lift.AsDouble(), 0f, 0.05f) : preset.EyeLift,
            Clip = data.TryGetValue("clip", out Variant clip) ? Mathf.Clamp((float)clip.AsDouble(), 0f, 2f) : preset.Clip,
            Reticle = data.TryGetValue("reticle", out Variant reticle) && Color.HtmlIsValid(reticle.AsString())
                ? Color.FromHtml(reticle.AsString())
                : preset.Reticle,
        };
    }
}
