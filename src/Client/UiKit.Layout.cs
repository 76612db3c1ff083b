/*
 * Positions controls with Godot anchors and offsets, and loads textures with a file-system
 * fallback. Each anchor helper sets all four anchors and all four offsets, so it overrides
 * whatever layout the control had, and returns the same control for chaining. Offsets are pixel
 * distances from the anchor points, which is why helpers anchored to a right or bottom edge need
 * negative offsets to stay on screen.
 */
using Godot;

namespace Zalteno.Core.Client
{
    // Layout anchors + texture loading. `Fill` stretches a control across its
    // parent; the corner/edge variants pin small controls using explicit
    // pixel offsets and sizes.
    public static partial class UiKit
    {
        /// <summary>Fill the parent: stretch a control across its whole parent.</summary>
        public static T Fill<T>(T control) where T : Control
        {
            // Anchors 0 and 1 pin the edges to the parent's edges, and zero offsets make the rect
            // exactly the parent's rect at any size.
            control.AnchorLeft = 0;
            control.AnchorTop = 0;
            control.AnchorRight = 1;
            control.AnchorBottom = 1;
            control.OffsetLeft = 0;
            control.OffsetTop = 0;
            control.OffsetRight = 0;
            control.OffsetBottom = 0;
            return control;
        }

        /// <summary>Bottom-left panel: explicit geometry, no container
        /// fighting it.</summary>
        public static T AnchorBottomLeft<T>(T control, Vector2 offset, Vector2 size) where T : Control
        {
            control.AnchorLeft = 0;
            control.AnchorRight = 0;
            // Both vertical anchors sit on the bottom edge, so offset.Y is measured from it:
            // offset (16, -136) with size (300, 120) spans y from bottom-136 to bottom-16.
            control.AnchorTop = 1;
            control.AnchorBottom = 1;
            control.OffsetLeft = offset.X;
            control.OffsetRight = offset.X + size.X;
            control.OffsetTop = offset.Y;
            control.OffsetBottom = offset.Y + size.Y;
            return control;
        }

        /// <summary>Top-left panel.</summary>
        public static T AnchorTopLeft<T>(T control, Vector2 offset, Vector2 size) where T : Control
        {
            control.AnchorLeft = 0;
            control.AnchorRight = 0;
            control.AnchorTop = 0;
            control.AnchorBottom = 0;
            control.OffsetLeft = offset.X;
            control.OffsetRight = offset.X + size.X;
            control.OffsetTop = offset.Y;
            control.OffsetBottom = offset.Y + size.Y;
            return control;
        }

        /// <summary>Pin to the full-height left edge as a fixed-width rail,
        /// with optional top and bottom margins.</summary>
        public static T AnchorLeftRail<T>(T control, float left, float width, float topMargin = 0f, float bottomMargin = 0f) where T : Control
        {
            control.AnchorLeft = 0;
            control.AnchorRight = 0;
            control.AnchorTop = 0;
            control.AnchorBottom = 1;
            control.OffsetLeft = left;
            control.OffsetRight = left + width;
            control.OffsetTop = topMargin;
            // The top and bottom anchors span the full height, so the rail resizes with the
            // parent. The bottom offset is negated so a positive margin pulls that edge up;
            // margins of 60 and 20 on a 1080px parent give y 60 to 1060.
            control.OffsetBottom = -bottomMargin;
            return control;
        }

        /// <summary>Top-right corner.</summary>
        public static T AnchorTopRight<T>(T control, Vector2 offset, Vector2 size) where T : Control
        {
            control.AnchorLeft = 1;
            control.AnchorRight = 1;
            control.AnchorTop = 0;
            control.AnchorBottom = 0;
            // Here offset.X is the right edge, relative to the parent's right edge, and the left
            // edge is derived from size: offset (-16, 16) with size (200, 40) gives x from
            // right-216 to right-16.
            control.OffsetLeft = -size.X + offset.X;
            control.OffsetRight = offset.X;
            control.OffsetTop = offset.Y;
            control.OffsetBottom = offset.Y + size.Y;
            return control;
        }

        /// <summary>Right-center anchor: the panel hangs off the screen's
        /// vertical midline on the right edge.</summary>
        public static T AnchorCenterRight<T>(T control, Vector2 offset, Vector2 size) where T : Control
        {
            control.AnchorLeft = 1;
            control.AnchorRight = 1;
            control.AnchorTop = 0.5f;
            control.AnchorBottom = 0.5f;
            control.OffsetLeft = -size.X + offset.X;
            control.OffsetRight = offset.X;
            // The vertical offsets straddle the midline anchor: size.Y 300 with offset.Y 0 gives
            // -150 to +150, and a positive offset.Y moves the panel down.
            control.OffsetTop = -size.Y / 2f + offset.Y;
            control.OffsetBottom = size.Y / 2f + offset.Y;
            return control;
        }

        /// <summary>Left-center anchor.</summary>
        public static T AnchorCenterLeft<T>(T control, Vector2 offset, Vector2 size) where T : Control
        {
            control.AnchorLeft = 0;
            control.AnchorRight = 0;
            control.AnchorTop = 0.5f;
            control.AnchorBottom = 0.5f;
            control.OffsetLeft = offset.X;
            control.OffsetRight = offset.X + size.X;
            control.OffsetTop = -size.Y / 2f + offset.Y;
            control.OffsetBottom = size.Y / 2f + offset.Y;
            return control;
        }

        /// <summary>Bottom-right corner.</summary>
        public static T AnchorBottomRight<T>(T control, Vector2 offset, Vector2 size) where T : Control
        {
            control.AnchorLeft = 1;
            control.AnchorRight = 1;
            control.AnchorTop = 1;
            control.AnchorBottom = 1;
            // offset.X places the right edge but offset.Y places the top edge, both from the
            // bottom-right corner: offset (-16, -56) with size (200, 40) covers x right-216 to
            // right-16 and y bottom-56 to bottom-16.
            control.OffsetLeft = -size.X + offset.X;
            control.OffsetRight = offset.X;
            control.OffsetTop = offset.Y;
            control.OffsetBottom = offset.Y + size.Y;
            return control;
        }

        /// <summary>Screen-top horizontal center.</summary>
        public static T AnchorTopCenter<T>(T control, Vector2 offset, Vector2 size) where T : Control
        {
            control.AnchorLeft = 0.5f;
            control.AnchorRight = 0.5f;
            control.AnchorTop = 0;
            control.AnchorBottom = 0;
            control.OffsetLeft = -size.X / 2f + offset.X;
            control.OffsetRight = size.X / 2f + offset.X;
            control.OffsetTop = offset.Y;
            control.OffsetBottom = offset.Y + size.Y;
            return control;
        }

        /// <summary>Load a texture from a res:// path; when the resource
        /// loader has nothing, fall back to decoding the image file at the
        /// globalized path.</summary>
        public static Texture2D LoadTexture(string resPath)
        {
            // Exists only sees resources known to the resource loader, such as imported assets; a
            // path that exists but fails to load as a Texture2D falls through to the file
            // fallback.
            if (ResourceLoader.Exists(resPath))
            {
                var loaded = GD.Load<Texture2D>(resPath);
                if (loaded != null)
                {
                    return loaded;
                }
            }
            var global = ProjectSettings.GlobalizePath(resPath);
            if (System.IO.File.Exists(global))
            {
                var image = Image.LoadFromFile(global);
                if (image != null)
                {
                    // The decoded image becomes a new ImageTexture on every call, with no caching,
                    // so repeated loads of the same file create separate textures.
                    return ImageTexture.CreateFromImage(image);
                }
            }
            // Null when neither route produced a texture, so callers must handle it.
            return null;
        }
    }
}
