using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// The world's headless checks that read the command line and a seed: <see cref="AnimalChecks"/>,
/// <see cref="ContinentMapCheck"/>, <see cref="MonolithChecks"/>, <see cref="ReliefMapCheck"/>,
/// <see cref="RoadChecks"/>, <see cref="SlopeCheck"/> and <see cref="ZFightCheck"/>. Each decides
/// from its own flags whether it was asked for; the seed is the launch options' <c>--seed=</c>.
/// </summary>
public static class TerrainChecks
{
    /// <summary>
    /// Returns false when none of the checks was asked for; otherwise the first one asked for runs
    /// and exitCode is its result.
    /// </summary>
    public static bool TryRun(out int exitCode)
    {
        // Engine arguments and the user arguments after `--` are read together, as the self-test does.
        string[] args = [.. OS.GetCmdlineArgs(), .. OS.GetCmdlineUserArgs()];
        int seed = LaunchOptions.Seed;
        return AnimalChecks.TryRun(args, seed, out exitCode)
            || ContinentMapCheck.TryRun(args, seed, out exitCode)
            || MonolithChecks.TryRun(args, seed, out exitCode)
            || ReliefMapCheck.TryRun(args, seed, out exitCode)
            || RoadChecks.TryRun(args, seed, out exitCode)
            || SlopeCheck.TryRun(args, seed, out exitCode)
            || ZFightCheck.TryRun(args, seed, out exitCode);
    }
}
