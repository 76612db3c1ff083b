using Godot;

namespace Zalteno.Core.App;

/// <summary>
/// Where the game window sits and how large it is, as kept in the settings: the monitor, the
/// position and size in Godot's screen pixels, and whether it was maximized. A width or height
/// of zero means the window was never positioned, and the project's default stays in place.
/// </summary>
public readonly record struct WindowGeometry(int Screen, int X, int Y, int Width, int Height, bool Maximized)
{
    /// <summary>
    /// The frame (title bar and borders) assumed around a window when the system reports none,
    /// as before the window is first shown.
    /// </summary>
    public static readonly Vector2I DefaultFrame = new(16, 39);

    /// <summary>
    /// Set by a run that sizes the window for itself (a capture), so that size is never saved
    /// over the player's own.
    /// </summary>
    public static bool Transient { get; set; }

    /// <summary>True once a size has been stored.</summary>
    public bool HasRect => Width > 0 && Height > 0;

    /// <summary>
    /// Whether this window's geometry is worth keeping: a real window of its own, not one
    /// embedded in the editor, not headless and not sized by a capture run.
    /// </summary>
    public static bool CanPersist(Window window)
        => window != null && !Transient && !Engine.IsEmbeddedInEditor() && DisplayServer.GetName() != "headless";

    /// <summary>
    /// The window as it is now. A maximized window keeps the position and size it had before
    /// (so un-maximizing returns there) and only marks itself maximized; a full-screen or
    /// minimized one changes nothing.
    /// </summary>
    public static WindowGeometry Capture(Window window, WindowGeometry previous)
    {
        switch (window.Mode)
        {
            case Window.ModeEnum.Maximized:
                return previous with { Screen = window.CurrentScreen, Maximized = true };
            case Window.ModeEnum.Windowed:
                return new WindowGeometry(window.CurrentScreen, window.Position.X, window.Position.Y,
                    window.Size.X, window.Size.Y, false);
            default:
                return previous;
        }
    }

    /// <summary>
    /// Puts the window back where this geometry says, in windowed mode (then maximized when it
    /// was). Nothing happens when no size was ever stored. A monitor that is gone leaves the
    /// window on its current one.
    /// </summary>
    public void ApplyTo(Window window)
    {
        if (!HasRect)
        {
            return;
        }
        window.Mode = Window.ModeEnum.Windowed;
        if (Screen >= 0 && Screen < DisplayServer.GetScreenCount())
        {
            window.CurrentScreen = Screen;
        }
        window.Size = new Vector2I(Width, Height);
        window.Position = new Vector2I(X, Y);
        if (Maximized)
        {
            window.Mode = Window.ModeEnum.Maximized;
        }
    }

    /// <summary>
    /// The largest game view a window mode leaves room for: a framed window gets the work area
    /// (the screen less its taskbar) less its frame; borderless and full screen get the whole
    /// screen.
    /// </summary>
    public static Vector2I RoomFor(string mode, Vector2I screen, Vector2I work, Vector2I frame)
        => mode == "windowed" ? work - frame : screen;

    /// <summary>The size of the window's frame, or <see cref="DefaultFrame"/> when it reports none.</summary>
    public static Vector2I FrameSize(Window window)
    {
        Vector2I frame = window.GetSizeWithDecorations() - window.Size;
        return frame.X > 0 && frame.Y > 0 ? frame : DefaultFrame;
    }

    /// <summary>Whether a game view of this size fits the room; an empty size never does.</summary>
    public static bool Fits(Vector2I size, Vector2I room)
        => size.X > 0 && size.Y > 0 && size.X <= room.X && size.Y <= room.Y;
}
