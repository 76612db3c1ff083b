/*
 * Parses the value after --musicrender= as comma-separated fields and renders one WAV file per
 * MusicMood. For each mood it composes a score from seed, mood, season and sky, renders it to
 * 16-bit PCM and writes it through WriteWav. TryRun returns false only when no such argument was
 * given. Otherwise it returns true, and exitCode becomes 1 if any step throws, in which case the
 * remaining moods are not rendered.
 */
using Godot;
using System;
using System.IO;
using Zalteno.Core.Audio;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Headless ambient-score preview: "--musicrender=OUT_DIR" (optionally ",SEED",",SEASON",
/// ",SKY": spring/summer/autumn/winter, clear/overcast/rain) renders every mood under that
/// season and sky as a WAV file -- no audio hardware needed.
/// </summary>
public static class MusicRender
{
    public static bool TryRun(out int exitCode)
    {
        exitCode = 0;
        string spec = null;
        // If the argument appears more than once, the last one wins because the loop keeps
        // overwriting spec.
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            if (arg.StartsWith("--musicrender=", StringComparison.Ordinal))
            {
                spec = arg["--musicrender=".Length..];
            }
        }
        if (spec == null)
        {
            return false;
        }

        // Splitting an empty spec still gives one element, so args[0] always exists, though it may
        // be an empty directory name.
        string[] args = spec.Split(',', StringSplitOptions.TrimEntries);
        string dir = args[0];
        // A missing or unparseable field falls back silently: seed 7, Summer, Fair. Enum names
        // match case-insensitively.
        int seed = args.Length > 1 && int.TryParse(args[1], out int s) ? s : 7;
        Season season = args.Length > 2 && Enum.TryParse(args[2], true, out Season v) ? v : Season.Summer;
        MusicSky sky = args.Length > 3 && Enum.TryParse(args[3], true, out MusicSky q) ? q : MusicSky.Fair;

        try
        {
            Directory.CreateDirectory(dir);
            foreach (MusicMood mood in Enum.GetValues<MusicMood>())
            {
                Score score = AmbientScore.Compose(seed, mood, season, sky);
                byte[] pcm = AmbientScore.ToPcm16(AmbientScore.Render(score));
                // Lower-cased mood_season_sky_seed.wav; the defaults give names ending in
                // _summer_fair_7.wav.
                string path = Path.Combine(dir, $"{mood.ToString().ToLowerInvariant()}_{season.ToString().ToLowerInvariant()}_{sky.ToString().ToLowerInvariant()}_{seed}.wav");
                WriteWav(path, pcm);
                GD.Print($"[musicrender] {path} ({score.Length:0} s)");
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr("[musicrender] failed: " + ex.Message);
            exitCode = 1;
        }
        return true;
    }

    /// <summary>
    /// Writes the 44-byte RIFF/WAVE header and then the samples unchanged. The header declares
    /// interleaved stereo 16-bit PCM at AmbientScore.SampleRate, so pcm must be in that layout.
    /// BinaryWriter writes the integers little-endian, as WAV requires.
    /// </summary>
    private static void WriteWav(string path, byte[] pcm)
    {
        using BinaryWriter w = new(File.Create(path));
        const int Rate = AmbientScore.SampleRate;
        w.Write("RIFF"u8);
        // The RIFF size counts everything after this field: the 36 remaining header bytes plus the
        // data.
        w.Write(36 + pcm.Length);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1);          // PCM
        w.Write((short)2);          // stereo
        w.Write(Rate);
        // Byte rate is sample rate × 2 channels × 2 bytes.
        w.Write(Rate * 2 * 16 / 8);
        // Block align is 4 bytes per stereo frame.
        w.Write((short)(2 * 16 / 8));
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(pcm.Length);
        w.Write(pcm);
    }
}
