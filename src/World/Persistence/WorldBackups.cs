using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// The backup history of one world's save folder: snapshots of its files under
/// <c>backups/</c>, and a restore that is asked for now and applied when the world next
/// starts, before anything reads the save.
/// </summary>
public static class WorldBackups
{
    /// <summary>The folder, inside the world's, that holds the snapshots.</summary>
    public const string Folder = "backups";

    /// <summary>The marker naming the snapshot to restore on the next start.</summary>
    const string Marker = "restore.pending";

    /// <summary>How many snapshots are kept; the oldest go first.</summary>
    const int Keep = 20;

    /// <summary>Wall-clock seconds between unforced snapshots of an unchanged world.</summary>
    public const double DefaultInterval = 600d;

    /// <summary>
    /// Copies the world's files (not the .bak and .tmp copies) into a new snapshot named for
    /// the time, <paramref name="reason"/> and the world <paramref name="clock"/>, and returns
    /// its path. Unless <paramref name="force"/> is set, nothing is taken (null) when no file
    /// changed since the last snapshot and that one is younger than
    /// <paramref name="intervalSeconds"/>. The save time in world.json is not a change.
    /// </summary>
    public static string Snapshot(string directory, string reason = "auto", double clock = 0d, bool force = false,
        double intervalSeconds = DefaultInterval)
    {
        string root = Real(directory);
        if (!Directory.Exists(root)) return null;
        var files = SaveFiles(root);
        if (files.Count == 0) return null;
        string backups = Path.Combine(root, Folder);
        if (!force && Newest(backups) is { } last)
        {
            double age = DateTime.TryParseExact(last.Substring(3, Math.Min(19, last.Length - 3)), "yyyyMMdd_HHmmss_fff",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime taken)
                ? (DateTime.UtcNow - taken).TotalSeconds : double.MaxValue;
            if (age < intervalSeconds && Same(files, Path.Combine(backups, last)))
                return null;
        }
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        string name = $"bk_{stamp}_{reason}_{clock.ToString("0", CultureInfo.InvariantCulture)}";
        string target = Path.Combine(backups, name);
        for (int n = 2; Directory.Exists(target); n++)
            target = Path.Combine(backups, name = $"bk_{stamp}_{reason}_{clock.ToString("0", CultureInfo.InvariantCulture)}_{n}");
        Directory.CreateDirectory(target);
        foreach (string file in files)
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        Prune(backups);
        return $"{directory}/{Folder}/{name}";
    }

    /// <summary>The snapshot names, newest first.</summary>
    public static List<string> List(string directory)
    {
        string backups = Path.Combine(Real(directory), Folder);
        if (!Directory.Exists(backups)) return new List<string>();
        return Directory.GetDirectories(backups).Select(Path.GetFileName)
            .OrderByDescending(n => n, StringComparer.Ordinal).ToList();
    }

    /// <summary>The snapshot waiting to be restored on the next start, or null.</summary>
    public static string PendingRestore(string directory)
    {
        string marker = Path.Combine(Real(directory), Folder, Marker);
        return File.Exists(marker) ? File.ReadAllText(marker).Trim() : null;
    }

    /// <summary>Asks for <paramref name="snapshot"/> to be restored on the next start: null when
    /// accepted, otherwise why not.</summary>
    public static string RequestRestore(string directory, string snapshot)
    {
        string backups = Path.Combine(Real(directory), Folder);
        if (string.IsNullOrWhiteSpace(snapshot) || snapshot.IndexOfAny(['/', '\\']) >= 0
            || snapshot.Contains("..") || !Directory.Exists(Path.Combine(backups, snapshot)))
            return $"there is no snapshot called '{snapshot}'";
        File.WriteAllText(Path.Combine(backups, Marker), snapshot);
        return null;
    }

    /// <summary>Drops a waiting restore; false when none was waiting.</summary>
    public static bool CancelRestore(string directory)
    {
        string marker = Path.Combine(Real(directory), Folder, Marker);
        if (!File.Exists(marker)) return false;
        File.Delete(marker);
        return true;
    }

    /// <summary>
    /// Applies the waiting restore, once: the save being replaced (at <paramref name="clock"/>)
    /// is kept as a "prerestore" snapshot, then the save is made what the snapshot held, files
    /// it never had removed. Returns the snapshot applied, or null when none was waiting.
    /// </summary>
    public static string ApplyPendingRestore(string directory, double clock)
    {
        string snapshot = PendingRestore(directory);
        if (snapshot == null) return null;
        string root = Real(directory);
        // The marker goes first, so a failure below can never restore again on a later start.
        CancelRestore(directory);
        string source = Path.Combine(root, Folder, snapshot);
        if (!Directory.Exists(source)) return null;
        Snapshot(directory, "prerestore", clock, force: true);
        foreach (string file in SaveFiles(root))
            File.Delete(file);
        foreach (string file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(root, Path.GetFileName(file)), true);
        return snapshot;
    }

    static string Real(string directory) => ProjectSettings.GlobalizePath(directory);

    /// <summary>The save's own files, directly in its folder, in name order.</summary>
    static List<string> SaveFiles(string root) =>
        Directory.GetFiles(root)
            .Where(f => !f.EndsWith(".bak", StringComparison.Ordinal) && !f.EndsWith(".tmp", StringComparison.Ordinal))
            .OrderBy(f => f, StringComparer.Ordinal).ToList();

    static string Newest(string backups) =>
        Directory.Exists(backups)
            ? Directory.GetDirectories(backups).Select(Path.GetFileName).OrderByDescending(n => n, StringComparer.Ordinal).FirstOrDefault()
            : null;

    /// <summary>Whether the files hold what the snapshot holds, the save time aside.</summary>
    static bool Same(List<string> files, string snapshot)
    {
        var held = Directory.GetFiles(snapshot);
        if (held.Length != files.Count) return false;
        foreach (string file in files)
        {
            string copy = Path.Combine(snapshot, Path.GetFileName(file));
            if (!File.Exists(copy) || Stripped(File.ReadAllText(file)) != Stripped(File.ReadAllText(copy)))
                return false;
        }
        return true;
    }

    static readonly Regex SaveTime = new("\"saved_(unix|at)\"\\s*:\\s*(\"[^\"]*\"|[-0-9.eE+]+)\\s*,?", RegexOptions.Compiled);

    static string Stripped(string text) => SaveTime.Replace(text, "");

    static void Prune(string backups)
    {
        var names = Directory.GetDirectories(backups).Select(Path.GetFileName)
            .OrderByDescending(n => n, StringComparer.Ordinal).ToList();
        foreach (string old in names.Skip(Keep))
            Directory.Delete(Path.Combine(backups, old), true);
    }
}
