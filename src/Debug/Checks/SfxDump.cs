/*
 * Renders sound cues offline when a user command-line argument carries the sfxdump prefix, writing
 * every variant of each chosen cue as a WAV file and logging its path. The directory comes first
 * in the value, and any comma-separated cue names after it are matched case-insensitively; with no
 * names, every cue is rendered. Samples come from SfxSynth and are written by WriteWav as 16-bit
 * mono PCM. The method returns true whenever the flag is present, so the caller can stop and use
 * exitCode, which is 1 if any step threw.
 */
using System;
using System.IO;
using Godot;
using Zalteno.Core.Audio;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Offline render of the sound kit for listening while tuning, straight to loose .wav files.
/// `Zalteno --sfxdump=<dir>[,Cue,Cue,...]` writes each cue's variants there and quits.
/// </summary>
public static class SfxDump
{
    public static bool TryRun(out int exitCode)
    {
        exitCode = 0;
        string? arg = null;
        // If several tokens match, the last one wins.
        foreach (var token in OS.GetCmdlineUserArgs())
            if (token.StartsWith(FlagPrefix, StringComparison.Ordinal))
                arg = token[FlagPrefix.Length..];
        if (arg == null) return false;

        // An empty value leaves no parts, so parts[0] throws inside the try and the run ends with
        // exit code 1.
        var parts = arg.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        try
        {
            Directory.CreateDirectory(parts[0]);
            // An unknown cue name makes Enum.Parse throw, which the catch turns into exit code 1.
            var cues = parts.Length > 1
                ? Array.ConvertAll(parts[1..], p => Enum.Parse<SfxCue>(p, true))
                : (SfxCue[])Enum.GetValues(typeof(SfxCue));
            foreach (var cue in cues)
                for (var v = 0; v < SfxSynth.VariantsOf(cue); v++)
                {
                    // Variant numbers are one-based and two digits, so variant 0 becomes
                    // Cue_01.wav.
                    var path = Path.Combine(parts[0], $"{cue}_{v + 1:00}.wav");
                    WriteWav(path, SfxSynth.Render(cue, v));
                    GD.Print($"{LogTag} {path}");
                }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"{LogTag} failed: {ex.Message}");
            exitCode = 1;
        }
        return true;
    }

    private const string FlagPrefix = "--sfxdump=";

    private const string LogTag = "[sfxdump]";

    /// <summary>16-bit mono PCM at 32 kHz.</summary>
    private static void WriteWav(string path, float[] samples)
    {
        using var w = new BinaryWriter(File.Create(path));
        var dataSize = samples.Length * 2;
        w.Write("RIFF"u8);
        // The RIFF size excludes its first 8 bytes, which leaves the 36 remaining header bytes
        // plus the data.
        w.Write(36 + dataSize);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1);                                               // PCM
        w.Write((short)1);                                               // mono
        w.Write(32000);                                                  // sample rate
        // The byte rate is 32000 samples times 2 bytes.
        w.Write(64000);                                                  // byte rate
        w.Write((short)2);                                               // block align
        w.Write((short)16);                                              // bits per sample
        w.Write("data"u8);
        w.Write(dataSize);
        // Each sample is scaled to ±32767 and clamped, so an input of 1.2 becomes 39320 and is
        // then cut to 32767.
        foreach (var s in samples)
            w.Write((short)Math.Clamp(MathF.Round(s * 32767f), short.MinValue, short.MaxValue));
    }
}
