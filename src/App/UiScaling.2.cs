using Godot;

namespace Zalteno.Core.App;

/// <summary>Scales our user interface with the window it is drawn in.</summary>
/// <remarks>
/// The window's content scale factor follows its size relative to a reference of 1440x1080,
/// never below <see cref="MinAuto"/>, multiplied by the interface size setting and kept
/// between 0.5 and 3. It is updated whenever the window changes size.
/// </remarks>
public static class UiScaling
{
    public const float ReferenceHeight = 1080f;
    public const float ReferenceWidth = 1440f;
    public const float MinAuto = 0.75f;

    private static Window? _window;

    public static float Factor { get; private set; } = 1f;

    public static void Apply(Window root)
    {
        // Changing windows first detaches Update from the old one, so one window's resize never
        // rescales another.
        if (!ReferenceEquals(_window, root))
        {
            if (_window is not null && GodotObject.IsInstanceValid(_window))
                _window.SizeChanged -= Update;
            _window = root;
            root.SizeChanged += Update;
        }
        Update();
    }

    /// <summary>The factor a window of this size gets at this setting, kept apart from the window.</summary>
    /// <remarks>The size part never drops below <see cref="MinAuto"/>; the setting multiplies it and the result stays between 0.5 and 3.</remarks>
    public static float FactorFor(Vector2I size, float interfaceSize)
    {
        // A zero or negative size, as with a minimised window, gives a neutral 1 instead of
        // dividing by it.
        if (size.X <= 0 || size.Y <= 0)
            return 1f;
        // The tighter axis decides: 2880x1080 gives min(1, 2) = 1; 720x540 gives 0.5, raised to
        // 0.75.
        var auto = Mathf.Max(MinAuto, Mathf.Min(size.Y / ReferenceHeight, size.X / ReferenceWidth));
        // With interfaceSize 1.5 at 2880x2160, auto is 2 and the product 3 stays at the upper
        // limit.
        return Mathf.Clamp(auto * interfaceSize, 0.5f, 3f);
    }

    private static void Update()
    {
        if (_window is null || !GodotObject.IsInstanceValid(_window))
            return;
        var size = _window.Size;
        // Skipped here rather than applying FactorFor's 1, so a minimised window keeps its last
        // factor.
        if (size.X <= 0 || size.Y <= 0)
            return;
        var factor = FactorFor(size, GameSettings.InterfaceSize);
        Factor = factor;
        // Only written on a real change, so the assignment does not trigger the engine's rescale
        // on every resize.
        if (!Mathf.IsEqualApprox(_window.ContentScaleFactor, factor))
            _window.ContentScaleFactor = factor;
    }
}
