using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Godot.Collections;
using FileAccess = Godot.FileAccess;

namespace Zalteno.Core.App;

// A file you can trust, entirely. Every save path goes through here, and nothing else writes
// under user://saves. Writing the whole file anew and only then renaming it over the old one
// makes a half written save impossible, even when the game or the machine stops in the middle.
// Every write also keeps a copy of the file before it and every game start reads it from disk
// from top to bottom, so a damaged save is never handed to the game; the previous copy takes
// its place and the damaged file is kept aside under a clear name.
public static class SafeFile
{
    /// <summary>
    /// Each suffix is added to the whole file name, so "a.json" gets "a.json.bak", "a.json.tmp" and
    /// "a.json.corrupt". Since ScanDirectory only checks names ending in ".json", backups and
    /// set-aside files are never checked themselves.
    /// </summary>
    private const string BackupSuffix = ".bak";
    private const string TempSuffix = ".tmp";
    private const string CorruptSuffix = ".corrupt";

    /// <summary>
    /// A counter rather than a flag, so scopes can nest. Writes queue while any scope is still
    /// open.
    /// </summary>
    private static int _backgroundDepth;

    /// <summary>
    /// Guards only the swap of _writeChain, so two callers cannot both continue from the same task
    /// and drop one of the jobs.
    /// </summary>
    private static readonly object WriteLock = new object();

    private static Task _writeChain = Task.CompletedTask;

    // While this is true, writes queue their disk work behind _writeChain instead of
    // blocking the caller, so the engine thread never waits on disk.
    public static bool InBackgroundScope => _backgroundDepth > 0;

    public readonly struct BackgroundScope : IDisposable
    {
        public void Dispose() => _backgroundDepth--;
    }

    // Hold this around every save write that runs off the engine thread.
    public static BackgroundScope BackgroundWrites()
    {
        _backgroundDepth++;
        return new BackgroundScope();
    }

    // File jobs from the background loop chain onto _writeChain so they run in serial and
    // can never overlap an engine thread write. EnqueueBackgroundWork chains an arbitrary
    // save file job.
    public static void EnqueueBackgroundWork(System.Action work, string owner)
    {
        lock (WriteLock)
        {
            // The continuation runs however the previous job ended. The catch keeps a failing job
            // from faulting the chain, so FlushPending's GetResult does not rethrow it.
            _writeChain = _writeChain.ContinueWith(
                _ =>
                {
                    try
                    {
                        work();
                    }
                    catch (System.Exception exception)
                    {
                        GD.PrintErr($"{owner}: background work failed: {exception.Message}");
                    }
                },
                TaskScheduler.Default);
        }
    }

    // Wait for every queued background write to land. Callers that must read a file which
    // may have a background write in flight fence through here first.
    public static void FlushPending()
    {
        Task pending;
        lock (WriteLock)
        {
            pending = _writeChain;
        }

        if (!pending.IsCompleted)
        {
            // Waits only for the chain as captured above; work queued after that point is not
            // waited for.
            pending.GetAwaiter().GetResult();
        }
    }

    // What the save reading below found and kept, one line each. Taken once, so a
    // report can be shown to the player.
    private static readonly List<string> Pending = [];

    public static IReadOnlyList<string> TakeReport()
    {
        // Copied before Clear, so later notes never show up in a report already taken.
        string[] lines = [.. Pending];
        Pending.Clear();
        return lines;
    }

    // Read every save at game start, before anything reads it: any temp file left behind
    // by a write that stopped in the middle goes, and every json file must parse from
    // top to bottom. A broken (truncated) file is replaced by its previous copy; when even
    // that is damaged or missing, the damaged file is moved aside to a clearly named ".corrupt"
    // file and the game treats it as missing.
    public static void ScanAll()
    {
        // Fences first, so a queued write cannot add or replace a file while it is being checked.
        FlushPending();
        if (!DirAccess.DirExistsAbsolute("user://saves"))
        {
            return;
        }

        int checkedFiles = 0;
        ScanDirectory("user://saves", ref checkedFiles);
        GD.Print($"[saves] checked {checkedFiles} files, {Pending.Count} problem(s)");
    }

    private static void ScanDirectory(string directory, ref int checkedFiles)
    {
        foreach (string sub in DirAccess.GetDirectoriesAt(directory))
        {
            ScanDirectory($"{directory}/{sub}", ref checkedFiles);
        }

        foreach (string file in DirAccess.GetFilesAt(directory))
        {
            string path = $"{directory}/{file}";
            // A .tmp file survives only when a write stopped before its final move, so it never
            // holds the current save.
            if (file.EndsWith(TempSuffix, StringComparison.Ordinal))
            {
                DirAccess.RemoveAbsolute(Global(path));
                Note($"Removed unfinished save {Short(path)} (the game stopped while writing it).");
            }
            else if (file.EndsWith(".json", StringComparison.Ordinal))
            {
                checkedFiles++;
                // Only .json files are parsed here; files written with WriteBytes under other
                // names are checked when ReadBytes reads them.
                CheckJson(path);
            }
        }
    }

    private static void CheckJson(string path)
    {
        if (IsValidJson(path))
        {
            return;
        }

        string set = path + CorruptSuffix;
        string backup = path + BackupSuffix;
        // The backup is checked before the damaged file is renamed. The backup is then copied, not
        // moved, so the .bak stays as the fallback for a later failure.
        bool backupGood = IsValidJson(backup);
        DirAccess.RenameAbsolute(Global(path), Global(set));
        if (backupGood)
        {
            DirAccess.CopyAbsolute(Global(backup), Global(path));
            Note($"{Short(path)} was damaged. Restored the previous copy; the damaged file is kept as {Short(set)}.");
        }
        else
        {
            Note($"{Short(path)} was damaged and has no backup. Moved it to {Short(set)}; the game will treat it as missing.");
        }
    }

    private static bool IsValidJson(string path)
    {
        if (!FileAccess.FileExists(path))
        {
            return false;
        }

        string text = FileAccess.GetFileAsString(path);
        // An empty or whitespace-only file counts as damaged, since a stopped write can leave one
        // behind.
        if (text.Trim().Length == 0)
        {
            return false;
        }

        Json parser = new Json();
        // Any well-formed JSON value passes here; ParseObject also demands an object.
        return parser.Parse(text) == Error.Ok;
    }

    private static void Note(string line)
    {
        GD.PrintErr($"[saves] {line}");
        Pending.Add(line);
    }

    private static string Short(string path)
    {
        return path.StartsWith("user://saves", StringComparison.Ordinal)
            ? path[("user://saves".Length + 1)..] : path;
    }

    public static bool WriteText(string path, string text, string owner)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        // Background writes own their whole sequence on the worker thread and never touch
        // Godot's FileAccess.
        if (_backgroundDepth > 0)
        {
            // Returns true as soon as the write is queued. A failure on the worker only reaches
            // the console, never the caller.
            EnqueueBackgroundWrite(Global(path), data, path, owner,
                IsValidJsonObjectOnDisk);
            return true;
        }

        // The old file becomes the backup only when it parses as a JSON object.
        return Write(path, data, owner, () => ParseObject(path) is not null);
    }

    // Queues the equivalent of Write onto _writeChain. The replace order is unchanged:
    // temp, flush, previous copy, rename. The old file is kept as a backup only while
    // oldIsGood accepts it.
    private static void EnqueueBackgroundWrite(string target, byte[] data, string logicalPath, string owner, Func<string, bool> oldIsGood)
    {
        lock (WriteLock)
        {
            _writeChain = _writeChain.ContinueWith(
                _ => WriteOnWorker(target, data, logicalPath, owner, oldIsGood),
                TaskScheduler.Default);
        }
    }

    // No Godot FileAccess here: engine single threaded and not safe off the main thread.
    private static void WriteOnWorker(string target, byte[] data, string logicalPath, string owner, Func<string, bool> oldIsGood)
    {
        string temp = target + TempSuffix;
        try
        {
            using (FileStream stream = new FileStream(temp, FileMode.Create, System.IO.FileAccess.Write, FileShare.None))
            {
                stream.Write(data);
                // Flush(true) puts the bytes on the disk before the rename, so the name never
                // points at data that was not written.
                stream.Flush(true);
            }

            // A damaged old file is never copied over the last good backup.
            if (File.Exists(target) && oldIsGood(target))
            {
                File.Copy(target, target + BackupSuffix, overwrite: true);
            }

            // The temp file sits beside the target, so the move is a rename within one directory.
            File.Move(temp, target, overwrite: true);
        }
        catch (System.Exception exception)
        {
            System.Console.Error.WriteLine($"{owner}: background write failed for {logicalPath}: {exception.Message}");
            // Best effort only; a .tmp left behind is removed by ScanAll at the next start.
            try { File.Delete(temp); } catch (System.Exception) { }
        }
    }

    // The parse check Write does through the game's Json on an engine write, off the engine
    // thread: a JSON object, nothing else.
    private static bool IsValidJsonObjectOnDisk(string fullPath)
    {
        try
        {
            // Any read or parse error counts as not good, so the old file is simply not kept as
            // the backup.
            byte[] bytes = File.ReadAllBytes(fullPath);
            if (bytes.Length == 0)
            {
                return false;
            }

            using JsonDocument parsed = JsonDocument.Parse(bytes);
            return parsed.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// With isGood null, any non-empty previous file counts as good enough to back up.
    /// </summary>
    public static bool WriteBytes(string path, byte[] data, string owner, Func<byte[], bool> isGood = null)
    {
        // Background callers never touch FileAccess here, see WriteText above; without a
        // check any non empty previous file is kept as the backup.
        if (_backgroundDepth > 0)
        {
            EnqueueBackgroundWrite(Global(path), data, path, owner, full =>
            {
                try
                {
                    byte[] old = File.ReadAllBytes(full);
                    return old.Length > 0 && (isGood is null || isGood(old));
                }
                catch (System.Exception)
                {
                    return false;
                }
            });
            return true;
        }

        return Write(path, data, owner, () =>
        {
            byte[] old = FileAccess.GetFileAsBytes(path);
            return old.Length > 0 && (isGood?.Invoke(old) ?? true);
        });
    }

    // Suffix for files this build cannot read, set aside by SetAside.
    private const string UnreadSuffix = ".unread";

    // The file's bytes when they hold up; otherwise null (after the backup, if good, was
    // restored in its place and returned instead). Reads fence on pending background writes.
    public static byte[] ReadBytes(string path, string owner, Func<byte[], bool> isGood)
    {
        FlushPending();
        if (!FileAccess.FileExists(path))
        {
            return null;
        }

        byte[] data = FileAccess.GetFileAsBytes(path);
        if (isGood(data))
        {
            return data;
        }

        string backup = path + BackupSuffix;
        byte[] backupData = FileAccess.FileExists(backup) ? FileAccess.GetFileAsBytes(backup) : null;
        string set = path + CorruptSuffix;
        // The damaged file is moved aside whether or not the backup holds up; backupData was read
        // before the move.
        DirAccess.RenameAbsolute(Global(path), Global(set));
        if (backupData is null || !isGood(backupData))
        {
            Note($"{Short(path)} was damaged and has no good backup. Moved it to {Short(set)}; the game will treat it as missing.");
            return null;
        }

        Note($"{Short(path)} was damaged. Restored the previous copy; the damaged file is kept as {Short(set)}.");
        DirAccess.CopyAbsolute(Global(backup), Global(path));
        return backupData;
    }

    // A file that holds up but this build cannot read: set it aside under a numbered
    // ".unread-<stamp>" name, so the current build starts that part empty. Reports the name
    // and returns it; null when there is no such file or it could not be set aside.
    public static string SetAside(string path, string owner)
    {
        FlushPending();
        if (!FileAccess.FileExists(path))
        {
            return null;
        }

        // The stamp is whole seconds, so two set-asides in the same second become
        // "a.json.unread-<seconds>-2", then "-3", and so on.
        string destination = $"{path}{UnreadSuffix}-{(long)Time.GetUnixTimeFromSystem()}";
        int attempt = 2;
        while (FileAccess.FileExists(destination))
        {
            destination = $"{path}{UnreadSuffix}-{(long)Time.GetUnixTimeFromSystem()}-{attempt}";
            attempt++;
        }

        if (DirAccess.RenameAbsolute(Global(path), Global(destination)) != Error.Ok)
        {
            GD.PrintErr($"{owner}: cannot set {path} aside");
            return null;
        }

        Note($"{Short(path)} could not be read by this build. Kept it as {Short(destination)}; the game starts that part empty.");
        return destination;
    }

    // Bring the new bytes onto the disk as one step: write the whole file under a temp name,
    // put it on the disk, keep the previous file as a copy when it still works, then replace
    // the old name. A power cut at any time leaves either the old file or the whole new file.
    private static bool Write(string path, byte[] data, string owner, Func<bool> oldIsGood)
    {
        // Fences so a write still queued for the same file cannot land after this one and
        // overwrite it.
        FlushPending();
        string target = Global(path);
        string temp = target + TempSuffix;
        try
        {
            using (FileStream stream = new FileStream(temp, FileMode.Create, System.IO.FileAccess.Write, FileShare.None))
            {
                stream.Write(data);
                stream.Flush(true);
            }

            // oldIsGood reads the logical path through Godot, before the move replaces it.
            if (File.Exists(target) && oldIsGood())
            {
                File.Copy(target, target + BackupSuffix, overwrite: true);
            }

            File.Move(temp, target, overwrite: true);
            return true;
        }
        catch (System.Exception exception)
        {
            GD.PrintErr($"{owner}: cannot write {path}: {exception.Message}");
            try { File.Delete(temp); } catch (System.Exception) { }
            return false;
        }
    }

    public static Dictionary ReadObject(string path, string owner)
    {
        FlushPending();
        if (!FileAccess.FileExists(path))
        {
            return null;
        }

        // Only a JSON object counts. An array or a bare value is treated as damaged and the backup
        // is tried.
        Dictionary data = ParseObject(path);
        if (data is not null)
        {
            return data;
        }

        string set = path + CorruptSuffix;
        string backup = path + BackupSuffix;
        Dictionary backupData = ParseObject(backup);
        DirAccess.RenameAbsolute(Global(path), Global(set));
        if (backupData is null)
        {
            Note($"{Short(path)} was damaged and has no backup. Moved it to {Short(set)}; the game will treat it as missing.");
            return null;
        }

        Note($"{Short(path)} was damaged. Restored the previous copy; the damaged file is kept as {Short(set)}.");
        DirAccess.CopyAbsolute(Global(backup), Global(path));
        return backupData;
    }

    private static Dictionary ParseObject(string path)
    {
        if (!FileAccess.FileExists(path))
        {
            return null;
        }

        string text = FileAccess.GetFileAsString(path);
        if (text.Length == 0)
        {
            return null;
        }

        Variant result = Json.ParseString(text);
        return result.VariantType == Variant.Type.Dictionary ? result.AsGodotDictionary() : null;
    }

    private static string Global(string path)
    {
        return ProjectSettings.GlobalizePath(path);
    }
}
