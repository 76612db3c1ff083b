using System.Reflection;

namespace Zalteno.Core.App;

/// <summary>The running game's build identity. Release builds carry their build time (UTC) as assembly
/// metadata and report it; an unstamped build falls back to <see cref="DevVersion"/>.</summary>
public static class AppVersion
{
    /// <summary>What an unstamped build reports: the editor, or a local build with no release version.</summary>
    public const string DevVersion = "dev";

    /// <summary>
    /// Resolved once, on first use of the class, and every later read returns that same string.
    /// </summary>
    public static string Version { get; } = Resolve();

    /// <summary>True outside a release binary.</summary>
    public static bool IsDev => Version == DevVersion;

    private static string Resolve()
    {
        foreach (AssemblyMetadataAttribute b in typeof(AppVersion).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            // The first stamp that is not blank wins. An empty or whitespace stamp counts as
            // unstamped and falls through to DevVersion.
            if (b.Key == "BuildTimestampUtc" && !string.IsNullOrWhiteSpace(b.Value))
            {
                return b.Value;
            }
        }
        return DevVersion;
    }
}
