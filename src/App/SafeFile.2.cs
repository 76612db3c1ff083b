using System.Collections.Generic;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Zalteno.Core.App;

/// <summary>
/// The application's one way to write a file that must survive a write stopping midway.
/// </summary>
/// <remarks>
/// A file the game writes needs to stay readable even when the writing stops midway. This module
/// writes into a second name and then renames it over the first, so a save that was ending
/// when the player closed the game comes out as the file the game wrote moments earlier,
/// not as a damaged one.
///
/// <para><see cref="ScanAll"/> runs on start, removes any files left in that second name,
/// which is what a write that stopped before its rename leaves behind, and moves damaged
/// saves aside, restoring their backup when there is one.</para>
/// </remarks>
public static class SafeFile
{
    private const string BackupSuffix = ".bak";
    private const string TempSuffix = ".tmp";
    private const string CorruptSuffix = ".corrupt";

    private static readonly List<string> Pending = new();

    /// <summary>The problems noted since the last call, read once for the player to see. Empty on a clean start.</summary>
    public static IReadOnlyList<string> TakeReport()
    {
        // The list is copied before clearing, so the caller keeps its problems while the next call
        // starts empty.
        var report = Pending.ToArray();
        Pending.Clear();
        return report;
    }

    /// <summary>Checks every save the game has taken, once at startup.</summary>
    public static void ScanAll()
    {
        if (!DirAccess.DirExistsAbsolute("user://saves"))
            return;
        var checkedFiles = 0;
        ScanDirectory("user://saves", ref checkedFiles);
        GD.Print($"[saves] checked {checkedFiles} files, {Pending.Count} problem(s)");
    }

    private static void ScanDirectory(string directory, ref int checkedFiles)
    {
        foreach (var sub in DirAccess.GetDirectoriesAt(directory))
            ScanDirectory($"{directory}/{sub}", ref checkedFiles);

        foreach (var name in DirAccess.GetFilesAt(directory))
        {
            var path = $"{directory}/{name}";
            // A name ending in .tmp is a write that stopped before its rename; the finished file
            // under the first name, if any, is left untouched.
            if (name.EndsWith(TempSuffix, System.StringComparison.Ordinal))
            {
                DirAccess.RemoveAbsolute(Global(path));
                Note($"Removed unfinished save {Short(path)} (the game stopped while writing it).");
                continue;
            }
            // Only .json files are checked; .bak and .corrupt files are passed over, so repeated
            // scans never grow nested suffixes.
            if (!name.EndsWith(".json", System.StringComparison.Ordinal))
                continue;
            checkedFiles++;
            CheckJson(path);
        }
    }

    /// <summary>A save whose text no longer parses is moved aside and, when one is there, the copy from before it replaces it.</summary>
    private static void CheckJson(string path)
    {
        if (IsValidJson(path))
            return;
        var kept = path + CorruptSuffix;
        var backup = path + BackupSuffix;
        // The backup is checked before the rename, because after it there may be nothing good left
        // under the save's name.
        var backupOk = IsValidJson(backup);
        // Renaming rather than deleting keeps the damaged text for the player; an earlier .corrupt
        // file of the same name may be replaced.
        DirAccess.RenameAbsolute(Global(path), Global(kept));
        if (backupOk)
        {
            DirAccess.CopyAbsolute(Global(backup), Global(path), -1);
            Note($"{Short(path)} was damaged. Restored the previous copy; the damaged file is kept as {Short(kept)}.");
        }
        else
            Note($"{Short(path)} was damaged and has no backup. Moved it to {Short(kept)}; the game will treat it as missing.");
    }

    /// <summary>True when the file is text the game can use as a whole.</summary>
    private static bool IsValidJson(string path)
    {
        if (!FileAccess.FileExists(path))
            return false;
        var text = FileAccess.GetFileAsString(path);
        // Whitespace-only text counts as damage, so a file truncated to nothing is moved aside
        // rather than read as empty.
        return text.Trim().Length > 0 && new Json().Parse(text) == Error.Ok;
    }

    private static void Note(string line)
    {
        GD.PrintErr($"[saves] {line}");
        Pending.Add(line);
    }

    /// <summary>The part of a save path the player reads, without the folder the game keeps saves in.</summary>
    private static string Short(string path) =>
        path.StartsWith("user://saves", System.StringComparison.Ordinal) ? path[("user://saves".Length + 1)..] : path;

    #region Writing
    /// <summary>
    /// Writes <paramref name="text"/> to <paramref name="path"/> so a file that already exists is never the one that ends up damaged.
    /// </summary>
    /// <remarks>
    /// The text goes into a second name first, and the first one only changes with a
    /// rename. When the file already exists and holds a readable object, it is copied
    /// into the backup name before the replacement.
    /// </remarks>
    public static bool WriteText(string path, string text, string owner)
    {
        var temp = path + TempSuffix;
        using (var handle = FileAccess.Open(temp, FileAccess.ModeFlags.Write))
        {
            if (handle is null)
            {
                GD.PrintErr($"{owner}: cannot write {temp}: {FileAccess.GetOpenError()}");
                return false;
            }
            handle.StoreString(text);
            // Flushed before the handle is closed, so the whole text is in the temporary file
            // before any rename can expose it.
            handle.Flush();
        }
        // Only a file that still parses as an object becomes the backup, so a damaged save never
        // overwrites the last good one.
        if (FileAccess.FileExists(path) && ParseObject(path) is not null)
            DirAccess.CopyAbsolute(Global(path), Global(path + BackupSuffix), -1);
        // On failure the temporary file stays in place, and the next startup scan removes it.
        if (DirAccess.RenameAbsolute(Global(temp), Global(path)) != Error.Ok)
        {
            GD.PrintErr($"{owner}: cannot replace {path}");
            return false;
        }
        return true;
    }
    #endregion

    #region Reading
    /// <summary>
    /// Reads a file <see cref="WriteText"/> wrote into a <see cref="Godot.Collections.Dictionary"/>, falling back to the copy
    /// before it (<see cref="BackupSuffix" />) when the file does not parse as an object.
    /// </summary>
    /// <remarks>
    /// A missing file gives null. A file that does not parse as an object is moved to the
    /// damaged name; when the backup parses, it is copied back under the file's own name and
    /// returned, otherwise the result is null.
    /// </remarks>
    public static Godot.Collections.Dictionary? ReadObject(string path, string owner)
    {
        if (!FileAccess.FileExists(path))
            return null; // Nothing there: a fresh start is not damage, and no backup copy is decoded for it.
        var result = ParseObject(path);
        if (result is not null)
            return result;
        var backup = path + BackupSuffix;
        var restored = ParseObject(backup);
        var kept = path + CorruptSuffix;
        // Moved aside even when no backup parses, so the next read sees a missing file and starts
        // fresh instead of failing again.
        DirAccess.RenameAbsolute(Global(path), Global(kept));
        if (restored is null)
            Note($"{Short(path)} was damaged and has no backup. Moved it to {Short(kept)}; the game will treat it as missing.");
        else
        {
            Note($"{Short(path)} was damaged. Restored the previous copy; the damaged file is kept as {Short(kept)}.");
            // Copied rather than renamed, so the backup still exists if the restored file is
            // damaged again later.
            DirAccess.CopyAbsolute(Global(backup), Global(path), -1);
        }
        return restored;
    }

    /// <summary>The dictionary a file holds as its whole text, or null when it is empty, not valid JSON as a whole, or not an object.</summary>
    private static Godot.Collections.Dictionary? ParseObject(string path)
    {
        if (!FileAccess.FileExists(path))
            return null;
        var content = FileAccess.GetFileAsString(path);
        if (content.Length == 0)
            return null;
        var parsed = Json.ParseString(content);
        // Valid JSON that is not an object, such as an array or a number, counts as unusable like
        // a parse failure.
        if (parsed.VariantType != Variant.Type.Dictionary)
            return null;
        return parsed.AsGodotDictionary();
    }
    #endregion

    private static string Global(string path) => ProjectSettings.GlobalizePath(path);
}
