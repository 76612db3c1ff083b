using Godot;

namespace Zalteno.Core.App;

// Uniform interface sizing that follows the window's size. All text and controls scale
// together through the root window's content scale, while rendering stays at native
// resolution.
public static class UiScaling
{
    /// <summary>
    /// The window size at which the automatic factor is exactly 1.
    /// </summary>
    public const float ReferenceHeight = 1080f;
    public const float ReferenceWidth = 1440f;

    // The automatic factor never goes below this, so a small window stays readable.
    public const float MinAuto = 0.75f;

    private static Window _window;

    public static float Factor { get; private set; } = 1f;

    public static void Apply(Window root)
    {
        // Unhooks the previous window so Update is never attached twice. Applying the same root
        // again only recomputes.
        if (_window != root)
        {
            if (_window is not null && GodotObject.IsInstanceValid(_window))
            {
                _window.SizeChanged -= Update;
            }

            _window = root;
            root.SizeChanged += Update;
        }

        Update();
    }

    // The smaller of the height and width ratios wins, so the layout stays fully on screen,
    // but never below MinAuto; the interface size setting multiplies it, clamped to 0.5..3.
    public static float FactorFor(Vector2I size, float interfaceSize)
    {
        // A window of zero size, such as a minimized one, has no sensible ratio, so the neutral
        // factor is returned.
        if (size.X <= 0 || size.Y <= 0)
        {
            return 1f;
        }

        // At 1280x720 the ratios are 0.667 and 0.889, so 0.667 wins and is raised to 0.75. At
        // 2560x1440 they are 1.333 and 1.778, so the factor is 1.333, before interfaceSize.
        return Mathf.Clamp(
            Mathf.Max(MinAuto, Mathf.Min(size.Y / ReferenceHeight, size.X / ReferenceWidth))
                * interfaceSize, 0.5f, 3f);
    }

    private static void Update()
    {
        if (_window is null || !GodotObject.IsInstanceValid(_window))
        {
            return;
        }

        Vector2I size = _window.Size;
        if (size.X <= 0 || size.Y <= 0)
        {
            // Keeps the last factor instead of resetting it to 1 while the window has no size.
            return;
        }

        float factor = FactorFor(size, GameSettings.InterfaceSize);
        Factor = factor;
        if (!Mathf.IsEqualApprox(_window.ContentScaleFactor, factor))
        {
            _window.ContentScaleFactor = factor;
        }
    }
}
