/*
 * Builds individually styled Godot controls for the client screens, each factory returning a
 * fresh, unparented node except Panel, which attaches its container to the given parent. Every
 * call creates new StyleBoxFlat objects rather than sharing them, so changing one control's
 * override later does not affect the others. Colours come from the shared palette and fonts from
 * the static font fields, and each font override is skipped when its field is null so the active
 * theme's font remains. Row and GlassRow also change the size flags of the control passed in, so
 * flags the caller set beforehand are replaced.
 */
using Godot;
using System;

namespace Zalteno.Core.Client
{
    // Control factories: panels, labels, buttons, fields, rows, sliders,
    // checks and option buttons. Fonts are applied via `AddThemeFontOverride`
    // only when the custom font loaded, so the theme default stays otherwise.
    public static partial class UiKit
    {
        /// <summary>
        /// A centred 460px-wide panel frame; returns its content VBox
        /// (already added to `parent`).
        /// </summary>
        public static VBoxContainer Panel(Control parent, int width = 460)
        {
            // Fill anchors the CenterContainer across the whole parent, so centring is measured
            // against the parent's full rect rather than the container's own minimum size.
            var center = Fill(new CenterContainer());
            parent.AddChild(center);
            var frame = new VBoxContainer();
            // Only the minimum width is fixed; a height of zero lets the VBox grow to fit its
            // children, and the CenterContainer then centres it on both axes.
            frame.CustomMinimumSize = new Vector2(width, 0f);
            var content = frame;
            // Ten pixels go between each pair of stacked children, and any Gap spacers the caller
            // adds come on top of this.
            content.AddThemeConstantOverride("separation", 10);
            center.AddChild(content);
            return content;
        }

        /// <summary>
        /// A big bold centred title.
        /// </summary>
        public static Label Title(string text)
        {
            var title = new Label {Text = text, HorizontalAlignment = HorizontalAlignment.Center};
            // FontBold falls back to the HUD font when the bold UI font failed to load, so this is
            // null only when both loads failed.
            if (FontBold != null)
            {
                title.AddThemeFontOverride("font", FontBold);
            }
            title.AddThemeFontSizeOverride("font_size", 32);
            title.AddThemeColorOverride("font_color", Ink);
            return title;
        }

        /// <summary>
        /// Body text with wrapping; optional size/colour overrides.
        /// </summary>
        public static Label Text(string text, System.Nullable<Color> colour = null, int? size = null)
        {
            var label = new Label {Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart};
            // With no size given, the label keeps the font size of the theme in effect; no font
            // override is applied here either.
            if (size.HasValue)
            {
                label.AddThemeFontSizeOverride("font_size", size.Value);
            }
            label.AddThemeColorOverride("font_color", colour ?? Dim);
            return label;
        }

        /// <summary>
        /// A full-width action button. Custom StyleBoxFlats for the
        /// normal/hover/pressed states give the buttons depth, with an amber
        /// border on hover and press.
        /// </summary>
        public static Button Action(string text, Action onPressed)
        {
            var button = new Button {Text = text};
            button.CustomMinimumSize = new Vector2(0f, 42f);
            button.MouseDefaultCursorShape = Control.CursorShape.PointingHand;

            // Each state gets its own StyleBoxFlat, and all three share a 1px border, 4px corners
            // and 16/8px content margins so the text does not shift between states; only the
            // background and border colours change.
            var normal = new StyleBoxFlat
            {
                BgColor = new Color(0.08f, 0.11f, 0.16f, 0.55f),
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                BorderColor = new Color(0.32f, 0.4f, 0.52f, 0.35f),
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
                ContentMarginLeft = 16f, ContentMarginRight = 16f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
            };

            var hover = new StyleBoxFlat
            {
                BgColor = new Color(0.13f, 0.18f, 0.26f, 0.7f),
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                BorderColor = new Color(0.98f, 0.78f, 0.36f, 0.65f),
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
                ContentMarginLeft = 16f, ContentMarginRight = 16f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
            };

            // The pressed state darkens the background and uses the solid Gold border, while the
            // text turns Gold through the colour overrides below.
            var pressed = new StyleBoxFlat
            {
                BgColor = new Color(0.06f, 0.08f, 0.12f, 0.8f),
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                BorderColor = Gold,
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
                ContentMarginLeft = 16f, ContentMarginRight = 16f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
            };

            button.AddThemeStyleboxOverride("normal", normal);
            button.AddThemeStyleboxOverride("hover", hover);
            button.AddThemeStyleboxOverride("pressed", pressed);
            button.AddThemeColorOverride("font_color", Ink);
            button.AddThemeColorOverride("font_hover_color", GoldHover);
            button.AddThemeColorOverride("font_pressed_color", Gold);
            // Buttons use the bold UI font field directly, not FontBold, so no HUD-font fallback
            // applies here.
            if (FontUiBold != null)
            {
                button.AddThemeFontOverride("font", FontUiBold);
            }
            button.AddThemeFontSizeOverride("font_size", 16);
            // onPressed is a parameterless System.Action, since the method name does not shadow
            // the type in a type position; it is hooked to the Pressed signal and fires on each
            // click.
            button.Pressed += onPressed;
            return button;
        }

        /// <summary>
        /// A line edit with placeholder, optional initial text and length cap.
        /// </summary>
        public static LineEdit Field(string placeholder, string value = "", int maxLength = 0)
        {
            var edit = new LineEdit {PlaceholderText = placeholder, Text = value};
            edit.CustomMinimumSize = new Vector2(0f, 40f);

            // Translucent field backgrounds with an amber focus border.
            var normal = new StyleBoxFlat
            {
                BgColor = new Color(0.06f, 0.08f, 0.12f, 0.55f),
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                BorderColor = new Color(0.3f, 0.38f, 0.5f, 0.35f),
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
                ContentMarginLeft = 14f, ContentMarginRight = 14f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
            };

            // Focus changes only the fill and border: the border turns solid Gold and the fill
            // gets lighter and more opaque, with margins matching the normal box so the text stays
            // put.
            var focus = new StyleBoxFlat
            {
                BgColor = new Color(0.09f, 0.12f, 0.18f, 0.7f),
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                BorderColor = Gold,
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
                ContentMarginLeft = 14f, ContentMarginRight = 14f, ContentMarginTop = 8f, ContentMarginBottom = 8f,
            };

            edit.AddThemeStyleboxOverride("normal", normal);
            edit.AddThemeStyleboxOverride("focus", focus);
            edit.AddThemeColorOverride("font_color", Ink);
            // Multiplying a Color by a float scales every channel including alpha, so Dim (0.62,
            // 0.65, 0.7, 1) becomes about (0.465, 0.49, 0.525, 0.75): darker and partly
            // transparent.
            edit.AddThemeColorOverride("font_placeholder_color", Dim * 0.75f);
            if (FontUiSemiBold != null)
            {
                edit.AddThemeFontOverride("font", FontUiSemiBold);
            }
            edit.AddThemeFontSizeOverride("font_size", 17);
            // A maxLength of zero or below leaves MaxLength at the LineEdit default, which in
            // Godot means no length limit.
            if (maxLength > 0)
            {
                edit.MaxLength = maxLength;
            }
            return edit;
        }

        /// <summary>
        /// A caption + control on one line; the control expands to fill.
        /// </summary>
        public static HBoxContainer Row(string caption, Control control, int captionWidth = 170)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 12);

            // Text supplies the Ink colour and word wrapping; the font and size set after it
            // replace Text's defaults with caption styling.
            var label = Text(caption, Ink);
            // captionWidth fixes the label's minimum width so captions in stacked rows line up and
            // their controls start at the same x; the default is 170 here versus 180 in GlassRow.
            label.CustomMinimumSize = new Vector2(captionWidth, 0f);
            label.VerticalAlignment = VerticalAlignment.Center;
            if (FontUiSemiBold != null)
            {
                label.AddThemeFontOverride("font", FontUiSemiBold);
            }
            label.AddThemeFontSizeOverride("font_size", 16);

            // ExpandFill on the caller's control makes it take all width left after the caption
            // and the 12px separation; for example, a 460px panel with a 170px caption leaves
            // 278px.
            control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

            row.AddChild(label);
            row.AddChild(control);
            return row;
        }

        /// <summary>
        /// A caption + control on one line over a translucent glass well,
        /// for readability against busy backdrops.
        /// </summary>
        public static PanelContainer GlassRow(string caption, Control control, int captionWidth = 180)
        {
            var glass = new PanelContainer();
            // GlassPill supplies the 0.35-alpha fill and the 14/8px content margins that inset the
            // row from the well's edges.
            glass.AddThemeStyleboxOverride("panel", GlassPill(0.35f, 4));
            // Pass lets the glass receive mouse events and hand unhandled ones on to its parent,
            // so the well does not swallow scrolling or clicks meant for the layout around it.
            glass.MouseFilter = Control.MouseFilterEnum.Pass;

            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 14);
            row.MouseFilter = Control.MouseFilterEnum.Pass;

            var label = Text(caption, Ink);
            label.CustomMinimumSize = new Vector2(captionWidth, 0f);
            label.VerticalAlignment = VerticalAlignment.Center;
            if (FontUiSemiBold != null)
            {
                label.AddThemeFontOverride("font", FontUiSemiBold);
            }
            label.AddThemeFontSizeOverride("font_size", 16);

            control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

            row.AddChild(label);
            row.AddChild(control);
            // The PanelContainer sizes itself to the row plus the pill's margins; callers add the
            // returned glass, not the row, to their layout.
            glass.AddChild(row);
            return glass;
        }

        /// <summary>
        /// An invisible spacer of `height` pixels.
        /// </summary>
        public static Control Gap(int height = 12) => new Control
        {
            CustomMinimumSize = new Vector2(0f, height),
        };

        /// <summary>
        /// A horizontal slider over [min,max] with a 'step'.
        /// </summary>
        public static HSlider Slider(float min, float max, float step, float value)
        {
            var slider = new HSlider();
            slider.MinValue = min;
            slider.MaxValue = max;
            slider.Step = step;
            // Value is set last because a Range clamps and snaps its value to the current min, max
            // and step; set earlier, it would be checked against the default 0 to 100 range and
            // step of 1.
            slider.Value = value;
            slider.CustomMinimumSize = new Vector2(0f, 24f);
            return slider;
        }

        /// <summary>
        /// A checkbox with the given label and pressed state.
        /// </summary>
        public static CheckBox Check(string text, bool pressed)
        {
            // ButtonPressed is set before the caller can connect any toggled handler, so the
            // initial state triggers no caller callback.
            var check = new CheckBox {Text = text, ButtonPressed = pressed};
            check.AddThemeColorOverride("font_color", Ink);
            check.AddThemeColorOverride("font_hover_color", GoldHover);
            check.AddThemeColorOverride("font_pressed_color", Gold);
            if (FontUiSemiBold != null)
            {
                check.AddThemeFontOverride("font", FontUiSemiBold);
            }
            check.AddThemeFontSizeOverride("font_size", 16);
            return check;
        }

        /// <summary>
        /// A dropdown (OptionButton) populated with `items`, with selected preselected.
        /// </summary>
        public static OptionButton Options(string[] items, int selected)
        {
            var option = new OptionButton();
            option.CustomMinimumSize = new Vector2(0f, 38f);
            option.MouseDefaultCursorShape = Control.CursorShape.PointingHand;

            var normal = new StyleBoxFlat
            {
                BgColor = new Color(0.07f, 0.1f, 0.15f, 0.55f),
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                BorderColor = new Color(0.3f, 0.38f, 0.5f, 0.35f),
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
                ContentMarginLeft = 14f, ContentMarginRight = 14f, ContentMarginTop = 6f, ContentMarginBottom = 6f,
            };

            var hover = new StyleBoxFlat
            {
                BgColor = new Color(0.11f, 0.15f, 0.22f, 0.7f),
                BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                BorderColor = new Color(0.98f, 0.78f, 0.36f, 0.5f),
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomRight = 4, CornerRadiusBottomLeft = 4,
                ContentMarginLeft = 14f, ContentMarginRight = 14f, ContentMarginTop = 6f, ContentMarginBottom = 6f,
            };

            option.AddThemeStyleboxOverride("normal", normal);
            option.AddThemeStyleboxOverride("hover", hover);
            // Pressed reuses the normal box, so a press shows the resting look rather than the
            // hover one.
            option.AddThemeStyleboxOverride("pressed", normal);
            option.AddThemeColorOverride("font_color", Ink);
            option.AddThemeColorOverride("font_hover_color", GoldHover);
            if (FontUiSemiBold != null)
            {
                option.AddThemeFontOverride("font", FontUiSemiBold);
            }
            option.AddThemeFontSizeOverride("font_size", 16);

            // Items are added in array order, so each item's index in the dropdown matches its
            // index in the array; a null array throws here.
            foreach (var item in items)
            {
                option.AddItem(item);
            }
            // Clamping keeps an out-of-range selection valid: with three items, selected 7 picks
            // index 2 and -1 picks index 0. The Length check avoids a Clamp to [0, -1] on an empty
            // list, leaving Selected untouched.
            if (items.Length > 0)
            {
                option.Selected = Mathf.Clamp(selected, 0, items.Length - 1);
            }
            return option;
        }
    }
}
