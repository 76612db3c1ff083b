using System;
using Godot;
using Godot.Collections;
using FileAccess = Godot.FileAccess;

namespace Zalteno.Core.App;

// The save reset. The game is in alpha, and saves sometimes have to start anew. A reset
// names one date, and whatever was saved from that date onwards is told apart from anything
// older by its field epoch. Saves of another epoch are moved aside, unchanged, into a folder
// under old-saves, and a fresh start takes their place. Bumping Current is all it takes to
// make the next release give the same treatment to every older save.
public static class SaveEpoch
{
    // The epoch every save is written in.
    public const int Current = 1;

    // The date of the reset that started the current epoch, named in the notices.
    public const string Since = "2026-12-02";

    // No epoch field: any file from before epochs.
    public const int None = -1;

    // Where saves of other epochs are kept.
    public static string OldSaves => UserPaths.Base + "/old-saves";

    // True when a file of this epoch belongs to this build; only those are read.
    public static bool IsCurrent(int epoch)
    {
        // Exact match only. An older epoch and a newer one are both moved aside.
        return epoch == Current;
    }

    // The epoch a file declares, None when it declares none. Ints and doubles.
    public static int Of(Dictionary data)
    {
        bool declared = data.TryGetValue("epoch", out Variant value) && (
            value.VariantType == Variant.Type.Int
            || value.VariantType == Variant.Type.Float);
        // Godot may hand JSON numbers over as Float, so a double is cut to an int; 1.0 becomes 1
        // and 1.9 also becomes 1.
        return declared ? (int)value.AsDouble() : None;
    }

    // Moves one directory aside as it is, nothing inside changes, to
    // <old-saves>/<kind>/<name>-<epoch|pre-epoch>. Returns the new path, or null when the
    // directory does not exist or could not be moved (logged). Nothing is deleted.
    public static string MoveAside(string directory, string kind, int epoch)
    {
        return MoveAside(directory, kind, epoch, OldSaves);
    }

    // The core with its destination, so a test can aim the move at a folder of its own.
    internal static string MoveAside(string directory, string kind, int epoch, string oldSaves)
    {
        if (!DirAccess.DirExistsAbsolute(directory))
        {
            return null;
        }

        // Trailing slashes are trimmed so they do not leave an empty folder name.
        string name = directory.TrimEnd('/');
        name = name[(name.LastIndexOf('/') + 1)..];
        string when = epoch == None ? "pre-epoch" : $"epoch{epoch}";
        // For example, a players folder with no epoch goes to
        // "<oldSaves>/players/players-pre-epoch", and the next one goes to "...-pre-epoch-2".
        string destination = $"{oldSaves}/{kind}/{name}-{when}";
        int attempt = 2;
        while (DirAccess.DirExistsAbsolute(destination))
        {
            destination = $"{oldSaves}/{kind}/{name}-{when}-{attempt}";
            attempt++;
        }

        // Only the parent is created; the destination itself must not exist for the rename.
        if (!UserPaths.Ensure($"{oldSaves}/{kind}"))
        {
            return null;
        }

        Error result = DirAccess.RenameAbsolute(directory, destination);
        if (result != Error.Ok)
        {
            GD.PrintErr($"SaveEpoch: could not move {directory} to {destination}: {result}.");
            return null;
        }

        GD.Print($"[save] {directory} is from an older alpha save epoch ({when}, this build is epoch {Current}); moved to {destination}.");
        return destination;
    }

    // Whether the characters were sent aside, for the start screen to report.
    public static bool PlayersWereMoved { get; set; }

    // Makes the players folder speak the current epoch: while its epoch.json says another (or
    // says none) the whole folder moves aside and the directory starts again with a new
    // epoch.json. With the current epoch already in place nothing happens and nothing is moved.
    // Returns whether the folder was moved.
    public static bool SweepPlayers()
    {
        return SweepPlayers(UserPaths.Players, OldSaves);
    }

    internal static bool SweepPlayers(string players, string oldSaves)
    {
        string path = players + "/epoch.json";
        bool moved = false;
        if (DirAccess.DirExistsAbsolute(players))
        {
            int epoch = None;
            if (FileAccess.FileExists(path))
            {
                // An unreadable epoch.json or one that is not an object leaves epoch at None, so
                // the folder is moved.
                Variant stored = Json.ParseString(FileAccess.GetFileAsString(path));
                if (stored.VariantType == Variant.Type.Dictionary)
                {
                    epoch = Of(stored.AsGodotDictionary());
                }
            }

            if (IsCurrent(epoch))
            {
                return false;
            }

            // If the move fails, no new epoch.json is written over the old folder, so the next
            // start tries again.
            moved = MoveAside(players, "players", epoch, oldSaves) is not null;
            if (!moved)
            {
                return false;
            }
        }

        // Also reached when no players folder existed. A fresh folder then gets its epoch.json,
        // and the method returns false.
        if (UserPaths.Ensure(players))
        {
            // Goes through SafeFile for the temp-and-rename write; inside a background scope this
            // only queues it.
            SafeFile.WriteText(path, Json.Stringify(new Dictionary { ["epoch"] = Current }), "SaveEpoch");
        }

        return moved;
    }

    public static string WorldNotice(string worldName)
    {
        return $"'{worldName}' was saved before the alpha save reset of {Since} and can no longer be opened.\n\n"
            + "While Zalteno is in alpha, saves are sometimes reset so the game can keep changing freely. "
            + "You can move the world to your old saves folder (nothing is deleted) or delete it.";
    }

    // The line telling the player that the characters from before the current epoch were moved.
    public static string PlayersNotice => "Your characters were made before the alpha save reset of 2026-12-02 and can no longer be used. They have been moved to your old saves folder; create a new character to continue.";
}
