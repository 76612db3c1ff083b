using Godot;
using System;
using Zalteno.Core.App;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Body
{
    /// <summary>
    /// The cosmetic identity a player presents: eye colour, hair style and colour,
    /// beard and eyebrows. It travels to other peers as one line of text and is
    /// applied to the character model.
    /// </summary>
    public sealed record Appearance
    {
        public Color Eyes { get; init; } = Core.Actor.Body.Eyes.Default;
        public string Hair { get; init; } = "crew_cut";
        public Color HairColour { get; init; } = HairStyles.DefaultColour;
        public string Beard { get; init; } = string.Empty;
        public string Brows { get; init; } = "brows_natural";

        /// <summary>
        /// Only hair and brows depend on body type; the other fields keep their initialiser
        /// defaults.
        /// </summary>
        public static Appearance Default(BodyType body) => new()
        {
            Hair = HairStyles.DefaultStyle(body),
            Brows = HairStyles.DefaultBrows(body),
        };

        /// Drops anything the mesh can't draw and re-asserts the opaque hair colour.
        public Appearance Sanitised() => this with
        {
            Eyes = Core.Actor.Body.Eyes.Sanitise(Eyes),
            Hair = HairStyles.SanitiseStyle(Hair),
            HairColour = new Color(HairColour.R, HairColour.G, HairColour.B, 1f),
            Beard = HairStyles.SanitiseBeard(Beard),
            Brows = HairStyles.SanitiseBrows(Brows),
        };

        // ---- network wire: "e=RRGGBB;h=id;hc=RRGGBB;b=id;br=id" ----

        public string ToWire() =>
            $"e={Eyes.ToHtml(false)};h={Hair};hc={HairColour.ToHtml(false)};b={Beard};br={Brows}";

        public static Appearance FromWire(string wire, BodyType body)
        {
            var a = Default(body);
            // A null or empty wire yields the body's defaults. Missing keys keep defaults, unknown
            // keys are ignored, and a repeated key keeps its last value.
            foreach (string part in (wire ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                // Skips parts with no '=' or an empty key.
                if (eq <= 0) continue;
                // Splits at the first '=' only, so "h=a=b" gives the hair id "a=b".
                string k = part[..eq], v = part[(eq + 1)..];
                // An invalid colour leaves the current colour in place.
                a = k switch
                {
                    "e" when Color.HtmlIsValid(v) => a with { Eyes = Color.FromHtml(v) },
                    "h" => a with { Hair = v },
                    "hc" when Color.HtmlIsValid(v) => a with { HairColour = Color.FromHtml(v) },
                    "b" => a with { Beard = v },
                    "br" => a with { Brows = v },
                    _ => a,
                };
            }
            // Hair, beard and brow ids arrive as raw peer text, so they are sanitised only after
            // every part is read.
            return a.Sanitised();
        }

        // ---- applying to a mesh ----

        public void ApplyTo(Node3D model)
        {
            SkinTextures.Apply(model);
            Core.Actor.Body.Eyes.Apply(model, Eyes);
            // When the model has no outfit, hair, beard and brows are not applied.
            Outfit.For(model)?.SetHair(Hair, Beard, HairColour, Brows);
        }
    }
}
