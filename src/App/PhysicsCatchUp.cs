using Godot;

namespace Zalteno.Core.App;

/// <summary>
/// The engine's per-frame physics step budget. In the foreground a smaller cap than the
/// engine default is used; --physics-steps=N (1 to 16) overrides the compiled default.
/// In the background the engine default applies.
/// </summary>
public static class PhysicsCatchUp
{
    public const int EngineDefault = 8;
    public const int ForegroundDefault = 3;

    /// <summary>The foreground limit this build uses. --physics-steps=N overrides the compiled default.</summary>
    public static int Foreground { get; } = Read();

    private static int Read()
    {
        string? arg = System.Array.Find(OS.GetCmdlineUserArgs(), a => a.StartsWith("--physics-steps=", System.StringComparison.Ordinal));
        // Only the first matching argument counts; a missing, non-numeric or out-of-range value
        // gives 3, so --physics-steps=20 yields 3 and --physics-steps=5 yields 5.
        return arg is not null
            && int.TryParse(arg["--physics-steps=".Length..], out int n)
            && n is >= 1 and <= 16
                ? n : ForegroundDefault;
    }

    /// <param name="catchUp">True in the background, where the engine's full catch-up budget applies.</param>
    public static void Apply(bool catchUp)
    {
        // Headless runs keep the engine's own setting.
        if (LaunchOptions.Headless)
        {
            return;
        }
        Engine.MaxPhysicsStepsPerFrame = catchUp ? EngineDefault : Foreground;
    }
}
