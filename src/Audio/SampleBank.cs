using Godot;
using System;
using System.Collections.Generic;

namespace Zalteno.Core.Audio;

/// <summary>The sample files that are actually there, and how to look at them.</summary>
public static class SampleBank
{
    /// <summary>Every cue has a folder directly under this. Add takes to the folder.</summary>
    public const string SfxRoot = "res://Assets/Audio/Sfx";

    public static string FolderOf(SfxCue cue) => $"{SfxRoot}/{cue}";

    /// <summary>The <c>.wav</c>/<c>.ogg</c> files in a folder, in a fixed order.</summary>
    /// <remarks>
    /// Sorted, because the order files come back in is not one anyone promised, and
    /// a take number should mean the same sound on every machine.
    /// </remarks>
    public static List<string> FilesIn(string folder)
    {
        List<string> files = [];

        foreach(string name in ResourceLoader.ListDirectory(folder))
        {
            // ListDirectory marks subfolders with a trailing slash.
            if(name.EndsWith('/'))
            {
                continue; // a subfolder
            }

            // Lowercased so that ".WAV" and ".Ogg" also count.
            string extension = name.GetExtension().ToLowerInvariant();
            if(extension is not ("wav" or "ogg"))
            {
                continue; // not a take
            }

            files.Add($"{folder}/{name}");
        }

        // Ordinal, so "Hit10.wav" sorts before "Hit2.wav".
        files.Sort(StringComparer.OrdinalIgnoreCase);

        return files;
    }

    /// <summary>Everything a cue plays.</summary>
    public static AudioStream[] TakesOf(SfxCue cue)
    {
        List<AudioStream> takes = [];

        // A folder with no loadable takes gives an empty array.
        foreach(string path in FilesIn(FolderOf(cue)))
        {
            // A take that does not load is logged and dropped.
            if(ResourceLoader.Load<AudioStream>(path,
                    cacheMode: ResourceLoader.CacheMode.Reuse) is not { } take)
            {
                GD.PrintErr($"[audio] could not load {path}");
                continue;
            }

            takes.Add(take);
        }

        return [.. takes];
    }

    private static readonly Dictionary<string, AudioStream> LoopCache = [];

    /// <summary>Forget the loops.</summary>
    public static void Clear() => LoopCache.Clear();

    /// <summary>
    /// A track that plays all the way round and goes again.
    /// </summary>
    /// <remarks>
    /// An <c>.ogg</c> gets its loop flag set. A <c>.wav</c> whose import leaves looping
    /// off is set to loop forward over the whole file; one whose import already loops
    /// is left as it is.
    /// </remarks>
    public static AudioStream? Loop(string path)
    {
        if(LoopCache.TryGetValue(path, out AudioStream? cached))
        {
            return cached;
        }

        // Checking Exists first keeps a missing path from raising a load error. Misses are not
        // cached, so they are tried again on every call.
        if(!ResourceLoader.Exists(path) ||
            ResourceLoader.Load<AudioStream>(path,
                cacheMode: ResourceLoader.CacheMode.Reuse) is not { } stream)
        {
            return null;
        }

        // With Reuse, this is the shared resource, so anything else holding this path also loops.
        switch(stream)
        {
            case AudioStreamOggVorbis ogg:
                ogg.Loop = true;
                break;

            case AudioStreamWav wav when wav.LoopMode == AudioStreamWav.LoopModeEnum.Disabled:
                // Whole file.
                wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
                // LoopEnd is in sample frames. For example, 2.5 s at 44100 Hz gives 110250, with
                // any partial frame dropped.
                wav.LoopEnd = (int)(wav.GetLength() * wav.MixRate);
                break;
        }

        // Cached even when the import already owns the loop.
        return LoopCache[path] = stream;
    }
}
