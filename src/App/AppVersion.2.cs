using System;
using System.Linq;
using System.Reflection;
using Godot;

namespace Zalteno.Core.App;

/// <summary>
/// Build versioning, deliberately deterministic.
///
/// Every build is identified by a UTC timestamp, rendered as
/// <c>yyyy.MM.dd.HHmm</c>. It is *stamped into the build* rather than read from
/// a clock at runtime, so every copy carries the moment it was built, and two
/// copies built a minute apart will (correctly) not compare equal.
///
/// Resolution order, first hit wins:
///
///   1. The <c>BuildTimestampUtc</c> <see cref="AssemblyMetadataAttribute"/> that
///      the generated props file (`Build/BuildVersion.g.props`) bakes in.
///   2. The informational version of the assembly, if it carries one.
///   3. The assembly file's last-write time, to the minute.
///   4. The <c>application/config/version</c> project setting.
///   5. The clock itself, as a last resort, because *something* must be shown.
///
/// Nothing here is guesswork: there is no environment probing and no attempt to
/// recover a timestamp from scene files or git objects.
/// </summary>
public static class AppVersion
{
    public static string Version { get; }

    public static int Major { get; }
    public static int Minor { get; }
    public static int Patch { get; }
    public static int Build { get; }

    static AppVersion()
    {
        Version = Resolve();
        // Leading 'v' or 'V' is dropped before splitting, so "v2024.05.01.1230" and
        // "2024.05.01.1230" give the same four numbers.
        var parts = Version.TrimStart('v', 'V').Split('.');
        var now = DateTime.UtcNow;
        // Any part that is missing or not a number falls back to today's UTC date and a build of
        // zero; a three-part "1.2.3" gives Build 0.
        var year = now.Year; var month = now.Month; var day = now.Day; var build = 0;
        if (parts.Length > 0 && int.TryParse(parts[0], out var y)) year = y;
        if (parts.Length > 1 && int.TryParse(parts[1], out var m)) month = m;
        if (parts.Length > 2 && int.TryParse(parts[2], out var d)) day = d;
        if (parts.Length > 3 && int.TryParse(parts[3], out var b)) build = b;
        // Major, Minor, Patch and Build are year, month, day and HHmm: "2024.05.01.1230" gives
        // 2024, 5, 1 and 1230.
        Major = year; Minor = month; Patch = day; Build = build;
    }

    private static string Resolve()
    {
        var assembly = typeof(AppVersion).Assembly;

        // 1. A deliberate stamp, wins unconditionally.
        foreach (var mark in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            if (mark.Key == "BuildTimestampUtc" && !string.IsNullOrWhiteSpace(mark.Value))
                return mark.Value;

        // 2. A compiler stamp with a real version in it.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // A value with no dot at all is never used here, however long it is.
        if (!string.IsNullOrWhiteSpace(informational) && informational.Contains('.'))
        {
            // Strip the source-link / commit metadata after '+'.
            var plus = informational.IndexOf('+');
            // plus > 0 rather than >= 0, so a string that starts with '+' is kept whole and then
            // judged by its dot count.
            var clean = plus > 0 ? informational[..plus] : informational;
            // Only accept it if it has at least three dot separated parts.
            if (clean.Split('.').Length >= 3) return clean;
        }

        // 3. The assembly is rebuilt on every change, so its write time is the
        //    honest answer to "when was this built".
        try
        {
            // Location can be empty when the assembly was loaded from memory, so that case goes
            // straight on to the project setting.
            if (!string.IsNullOrEmpty(assembly.Location) && System.IO.File.Exists(assembly.Location))
                return System.IO.File.GetLastWriteTimeUtc(assembly.Location).ToString("yyyy.MM.dd.HHmm");
        }
        catch { /* fall through */ }

        // 4. A version the project author wrote down.
        var configured = ProjectSettings.GetSetting("application/config/version", "").AsString();
        // "dev" counts as no version, so it falls through to the clock.
        if (!string.IsNullOrWhiteSpace(configured) && configured != "dev") return configured;

        // 5. Never show a blank: Year.Month.Day.HHmm of right now.
        var now = DateTime.UtcNow;
        // Same shape as the write-time format: "2024.05.01.0907", with month, day, hour and minute
        // padded to two digits.
        return $"{now.Year}.{now.Month:D2}.{now.Day:D2}.{now.Hour:D2}{now.Minute:D2}";
    }
}
