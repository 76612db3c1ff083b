namespace Zalteno.Core.Items;

using Godot;
using Godot.Collections;

/// <summary>
/// The sight a firearm carries - its <c>side</c>-slot bolt-on. Where one roots decides the ADS: on
/// the <b>back</b> (irons) the hand-spread aim line runs along the top and the sight's whole trick
/// is that it tops a red dot off; a sitting <b>optic</b> moves the back sight down to its own
/// height, where the ADS line <em>is</em> its line along the top of the gun. Zoom is that ADS
/// magnification, so ~1.25x reads as close without turning the world into a telescope.
/// </summary>
public sealed record SightSpec
{
	/// <summary>The attachment on the side slot when none is fitted: the two tubes the gun carries on its own.</summary>
	public static readonly SightSpec Irons = new SightSpec { Kind = SightKind.Irons, Zoom = 1.15f, Lens = 0f, EyeRelief = 0f };

	/// <summary>What it is - the cheaper kinds are the familiar dot and the holo's drawn reticle.</summary>
	public SightKind Kind { get; init; }

	/// <summary>ADS field-of-view multiplier (1 = no gain); 4 is a short scope.</summary>
	public float Zoom { get; init; } = 1f;

	/// <summary>The reticle's colour - the dot's usual red, a scope's flashing-free dark graticule.</summary>
	public Color Reticle { get; init; } = new Color(1f, 0.2f, 0.15f, 1f);

	/// <summary>How tall the sight's line sits over the bore, in metres - its optical centreline in the ADS view.</summary>
	public float Lens { get; init; } = 0.2f;

	/// <summary>The in-draw "you can still see past it" the view keeps: the cone that needs the gun near the centre of the bore keeps this much room around it.</summary>
	public float EyeRelief { get; init; } = 0.07f;

	/// <summary>The shoulder a mounted sight kills while still - forcing the gun up into its eye and cutting the cone through the optic tube; together with <see cref="Lens"/> it puts the scope's manual in the flesh (see <c>ViewCamera</c>). 0 = leave the shoulder as-is.</summary>
	public float Clip { get; init; }

	/// <summary>True where the optic draws its own graticule over the near world (a scope is its glass); a red dot's is the viewmodel's flat quad.</summary>
	public bool HasOverlay => Kind == SightKind.Scope;

	public static SightSpec From(Dictionary firearm)
	{
		// A missing or non-dictionary "sight" key gives the shared Irons preset.
		if (!firearm.TryGetValue("sight", out Variant raw) || raw.VariantType != Variant.Type.Dictionary)
		{
			return Irons;
		}
		Dictionary data = raw.AsGodotDictionary();
		// A missing type reads as "irons", so it raises no unknown-type warning.
		string name = data.TryGetValue("type", out Variant type) ? type.AsString().ToLowerInvariant() : "irons";
		SightSpec preset = name switch
		{
			 // Dots: a sight dot pinned near "infinity" with no physical lens - distance zero.
			 "red_dot" or "reddot" or "reflex" => new SightSpec { Kind = SightKind.RedDot, Zoom = 1.25f, Lens = 0f, EyeRelief = 0.07f }
			,
			 // A holographic sight: same optics, the reticle's drawn rather than punched.
			 "holo" or "holographic" => new SightSpec { Kind = SightKind.Holo, Zoom = 1.25f, Lens = 0f, EyeRelief = 0.07f }
			,
			 // A prism scope: the lens is there, and its line is what the focus view lines up.
			 "scope" => new SightSpec { Kind = SightKind.Scope, Zoom = 4f, Lens = 0.4f, EyeRelief = 0.075f, Clip = 1.2f, Reticle = new Color(0.03f, 0.03f, 0.03f, 1f) }
			,
			 // The firearm's own back sight - same as an empty side slot.
			 "iron" or "irons" => Irons
			,
			 // Anything unknown reads as the irons.
			 _ => Irons
		};
		// Only an unknown name can land on Irons without being "iron"/"irons", so this flags just
		// typos and new types; record equality compares values, and the presets never equal Irons.
		if (preset == Irons && name is not "irons" and not "iron")
		{
			GD.PushWarning($"[items] unknown sight type '{name}'");
		}
		// Data values override the preset one by one; anything missing keeps the preset's value.
		return preset with
		{
			Zoom = data.TryGetValue("zoom", out Variant zoom) ? Mathf.Clamp((float)zoom.AsDouble(), 1f, 16f) : preset.Zoom
			,
			Lens = data.TryGetValue("lens", out Variant lens) ? Mathf.Clamp((float)lens.AsDouble(), 0f, 0.5f) : preset.Lens
			,
			EyeRelief = data.TryGetValue("eye_relief", out Variant relief) ? Mathf.Clamp((float)relief.AsDouble(), 0f, 0.5f) : preset.EyeRelief
			,
			Clip = data.TryGetValue("clip", out Variant clip) ? Mathf.Clamp((float)clip.AsDouble(), 0f, 1f) : preset.Clip
			,
			Reticle = data.TryGetValue("reticle", out Variant color) && Color.HtmlIsValid(color.AsString()) ? Color.FromHtml(color.AsString()) : preset.Reticle
		};
	}
}
