using Godot;

namespace Zalteno.Core.Audio;

public static class SampleBank
{
    /// <summary>
    /// The directory the takes are in, one per cue.
    /// </summary>
    public const string SfxRoot = "res://Assets/Audio/Sfx";

    /// <summary>
    /// <paramref name="cue" /> names the folder itself, and every take is whatever is in there.
    /// </summary>
    public static string FolderOf(SfxCue cue)
    {
        return $"{SfxRoot}/{cue}";
    }

    /// <summary>
    /// Every take of <paramref name="cue" />, in the order the files are listed in.
    /// </summary>
    /// <returns>
    /// The takes that loaded; they load synchronously rather than through the threaded loader.
    /// </returns>
    public static AudioStream[] TakesOf(SfxCue cue)
    {
        var streams = new System.Collections.Generic.List<AudioStream>();
        foreach (string path in FilesIn(FolderOf(cue)))
        {
            // A take that fails to load is logged and skipped, so the array can be shorter than
            // the folder listing, or empty.
            var stream = ResourceLoader.Load<AudioStream>(path);
            if (stream != null)
            {
                streams.Add(stream);
                continue;
            }

            GD.PrintErr($"[audio] could not load {path}");
        }

        return streams.ToArray();
    }

    /// <summary>
    /// Every file directly in <paramref name="folder" /> that is a wav or ogg file, sorted by name so the order is the
    /// same on every platform.
    /// </summary>
    public static System.Collections.Generic.List<string> FilesIn(string folder)
    {
        var names = new System.Collections.Generic.List<string>();
        foreach (string entry in ResourceLoader.ListDirectory(folder))
        {
            // Subfolders come back with a trailing slash and are skipped, so takes are never
            // searched for below the cue's own folder.
            if (entry.EndsWith('/'))
            {
                continue;
            }

            // The extension is lowered first so that upper-case names such as a ".WAV" file still
            // count.
            string extension = entry.GetExtension().ToLowerInvariant();
            bool isSound = extension == "wav" || extension == "ogg";
            if (isSound)
            {
                names.Add($"{folder}/{entry}");
            }
        }

        names.Sort(System.StringComparer.OrdinalIgnoreCase);
        return names;
    }

    /// <summary>
    /// The same sound again but as something that runs on, or <c>null</c> when <paramref name="path" /> is not a
    /// file in the project or does not load.
    /// </summary>
    public static AudioStream Loop(string path)
    {
        if (!ResourceLoader.Exists(path))
        {
            return null;
        }

        AudioStream stream = ResourceLoader.Load<AudioStream>(path);
        if (stream is null)
        {
            return null;
        }

        switch (stream)
        {
            case AudioStreamOggVorbis ogg:
                ogg.Loop = true;
                break;
            // A wav that already loops keeps its own loop points; only one with looping off gets a
            // forward loop over the whole sample.
            case AudioStreamWav wav when wav.LoopMode == AudioStreamWav.LoopModeEnum.Disabled:
                wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
                // The loop end is in frames: seconds times the mix rate, so a 2 s wav at 44100 Hz
                // ends at frame 88200.
                wav.LoopEnd = (int)(wav.GetLength() * wav.MixRate);
                break;
        }

        return stream;
    }
}
