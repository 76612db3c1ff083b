using Godot;
using System;
using System.Globalization;
using Zalteno.Core.App;

namespace Zalteno.Core.Actor.Body
{
    /// <summary>
    /// A Person's cosmetic identity: eye colour plus the hair
    /// style/colour/beard/brows. <b>Cosmetic only</b>.
    /// </summary>
    public sealed record Appearance
    {
        /// <summary>The eye colour; starts at the shipped default.</summary>
        public Color Eyes { get; init; } = Zalteno.Core.Actor.Body.Eyes.Default;
        /// <summary>
        /// Used as-is only when constructed directly; Default replaces it with the body's own
        /// style.
        /// </summary>
        public string Hair { get; init; } = "crew_cut";

        /// <summary>The tint applied to the hair, beard and brow styles.</summary>
        public Color HairColour { get; init; } = HairStyles.DefaultColour;

        /// <summary>"" when clean shaven.</summary>
        public string Beard { get; init; } = string.Empty;

        /// <summary>The eyebrow style.</summary>
        public string Brows { get; init; } = "brows_natural";

        /// <summary>
        /// The default record, with hair and brows picked per body type.
        /// </summary>
        public static Appearance Default(BodyType body) => new()
        {
            Hair  = HairStyles.DefaultStyle(body),
            Brows = HairStyles.DefaultBrows(body),
        };

        /// <summary>
        /// Clamps foreign values onto the supported eye colours and styles,
        /// and makes the hair colour opaque.
        /// </summary>
        public Appearance Sanitised() => this with
        {
            Eyes        = Zalteno.Core.Actor.Body.Eyes.Sanitise(Eyes),
            Hair        = HairStyles.SanitiseStyle(Hair),
            HairColour  = new Color(HairColour.R, HairColour.G, HairColour.B, 1f),
            Beard       = HairStyles.SanitiseBeard(Beard),
            Brows       = HairStyles.SanitiseBrows(Brows),
        };

        /// <summary>The wire form: five field=value pairs separated by semicolons.</summary>
        public string ToWire() => string.Create(CultureInfo.InvariantCulture,
            $"e={Eyes.ToHtml(false)};h={Hair};hc={HairColour.ToHtml(false)};b={Beard};br={Brows}");

        /// <summary>
        /// Parses five-or-fewer field=value pairs; anything missing or
        /// unparseable keeps its <see cref="Default"/>, so a bad field
        /// never costs the whole record its other four.
        /// </summary>
        public static Appearance FromWire(string wire, BodyType body)
        {
            // Starting from the body's default means any field absent from the wire keeps its
            // per-body hair and brows.
            var result = Default(body);
            // A null or empty wire yields no pairs and so returns the sanitised per-body default.
            foreach (var pair in (wire ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                // A pair with no '=' (-1) or an empty key (0) is skipped rather than matched.
                if (equals <= 0)
                    continue;
                // The value may be empty, as in "b=", which sets the beard to "" (clean shaven).
                var value = pair[(equals + 1)..];
                // A later pair with the same key overwrites an earlier one, so the last duplicate
                // wins.
                result = pair[..equals] switch
                {
                    "e"  when Color.HtmlIsValid(value) => result with { Eyes = Color.FromHtml(value) },
                    "h"                                => result with { Hair = value },
                    "hc" when Color.HtmlIsValid(value) => result with { HairColour = Color.FromHtml(value) },
                    "b"                                => result with { Beard = value },
                    "br"                               => result with { Brows = value },
                    _ => result,   // unknown or malformed field: keep the current value
                };
            }
            // Every parsed value, including a style name taken verbatim from the wire, passes
            // through Sanitised here, so the record returned is clamped and its hair colour
            // opaque.
            return result.Sanitised();
        }

        /// <summary>Applies the record to a scene's model -- eyes and hair.</summary>
        public void ApplyTo(Node3D model)
        {
            Zalteno.Core.Actor.Body.Eyes.Apply(model, Eyes);
            // The hair step runs only when Outfit.For returns a non-null result; the eyes are
            // applied regardless.
            Outfit.For(model)?.SetHair(Hair, Beard, HairColour, Brows);
        }
    }
}
