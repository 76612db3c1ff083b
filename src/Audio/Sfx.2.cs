using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Audio;

/// <summary>
/// The game's ears. Sounds are described by <see cref="SfxSynth"/>, rendered once into
/// 16-bit WAVs on a worker thread, and then played through a small pool of positional and
/// flat voices.
/// </summary>
public sealed partial class Sfx : Node
{
    private int _nextWorld;
    private int _nextFlat;

    /// <summary>Loudness and audible reach in this game's own world scale.</summary>
    private readonly record struct Mix(float Db, float Reach, float PitchSpread);

    /// <summary>
    /// How loud each cue is, how far it carries, and how far its pitch is varied each time.
    /// </summary>
    private static Mix MixFor(SfxCue cue) => cue switch
    {
        SfxCue.FootGrass or SfxCue.FootDirt or SfxCue.FootSand or SfxCue.FootMud =>
            new(-10f, 22f, 0.08f),
        SfxCue.FootRock or SfxCue.FootSnow or SfxCue.FootWood =>
            new(-11f, 24f, 0.08f),
        SfxCue.Wade or SfxCue.SwimStroke => new(-9f, 25f, 0.10f),
        SfxCue.Splash => new(-4f, 40f, 0.10f),
        SfxCue.Land => new(-8f, 25f, 0.06f),

        SfxCue.SwingLight => new(-9f, 20f, 0.08f),
        SfxCue.SwingHeavy => new(-6f, 25f, 0.06f),
        SfxCue.HitFlesh => new(-3f, 35f, 0.10f),
        SfxCue.HitWood => new(-2f, 60f, 0.06f),
        SfxCue.HitDull => new(-8f, 30f, 0.06f),
        SfxCue.TreeCreak => new(-3f, 90f, 0.08f),
        SfxCue.TreeCrash => new(0f, 160f, 0.10f),

        SfxCue.Place => new(-4f, 40f, 0.06f),
        SfxCue.PieceHit => new(-3f, 60f, 0.08f),
        SfxCue.PieceBreak => new(0f, 90f, 0.08f),
        SfxCue.Pickup => new(-12f, 10f, 0.02f),
        SfxCue.CraftDone => new(-10f, 10f, 0f),
        SfxCue.UiClick => new(-16f, 10f, 0.04f),

        SfxCue.Hurt => new(-4f, 25f, 0.06f),
        SfxCue.ZombieGroan => new(-4f, 45f, 0.10f),
        SfxCue.ZombieSnarl => new(-2f, 40f, 0.08f),

        SfxCue.Gunshot => new(2f, 400f, 0.05f),
        SfxCue.DryFire => new(-10f, 12f, 0.04f),
        SfxCue.MagOut => new(-9f, 15f, 0.05f),
        SfxCue.MagIn => new(-7f, 15f, 0.05f),
        SfxCue.SlideRack => new(-6f, 18f, 0.04f),
        SfxCue.BulletImpact => new(-5f, 45f, 0.12f),

        // Quiet, and close.
        SfxCue.HeartLub => new(-4f, 1f, 0.03f),
        SfxCue.HeartDub => new(-8f, 1f, 0.03f),
        SfxCue.BreathIn => new(-16f, 1f, 0.06f),
        SfxCue.BreathOut => new(-14f, 1f, 0.06f),

        _ => new(-6f, 30f, 0.05f),
    };

    // --- Assets -------------------------------------------------------------

    private sealed record Rendered(Dictionary<SfxCue, byte[][]> Pcm, long Milliseconds);

    // -- Voices --

    private const int WorldVoices = 32;

    private const int FlatVoices = 8;

    private readonly Dictionary<SfxCue, AudioStreamWav[]> _bank = new();
    private readonly Dictionary<SfxCue, int> _lastTake = new();
    private readonly List<AudioStreamPlayer3D> _world = new();
    private readonly List<AudioStreamPlayer> _flat = new();
    private readonly RandomNumberGenerator _rng = new();

    private static Sfx? _instance;

    /// <summary>Renders on a worker; collected by <see cref="_Process"/> once done.</summary>
    private Task<Rendered>? _rendering;

    // -- Lifecycle --

    public override void _EnterTree()
    {
        // Options are parsed here because _EnterTree runs before _Ready, and both check Headless.
        LaunchOptions.Parse();
        if (LaunchOptions.Headless) return;

        // When headless, _instance stays null, so the static Play and PlayFlat calls do nothing.
        _instance = this;
        AudioBuses.Ensure();
    }

    public override void _Ready()
    {
        // Headless runs play nothing.
        if (LaunchOptions.Headless) return;

        // Synthesis touches neither the scene tree nor the RNG, so it runs off the main
        // thread; the voice pools still build synchronously.
        _rendering = Task.Run(RenderAll);

        for (var i = 0; i < WorldVoices; i++)
        {
            var voice = new AudioStreamPlayer3D
            {
                Name = $"World{i}",
                Bus = "SFX",
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
                DopplerTracking = AudioStreamPlayer3D.DopplerTrackingEnum.Disabled,
            };
            AddChild(voice);
            _world.Add(voice);
        }
        for (var i = 0; i < FlatVoices; i++)
        {
            var voice = new AudioStreamPlayer { Name = $"Flat{i}", Bus = "SFX" };
            AddChild(voice);
            _flat.Add(voice);
        }

        // Buttons are built in code, so each one is caught as it enters the tree.
        GetTree().NodeAdded += WireButton;
    }

    public override void _Process(double delta)
    {
        // Until the bank is up, Play finds nothing and stays silent.
        var finished = _rendering;
        // The task is polled here rather than awaited, so the bank is filled on the main thread
        // and Play reads it without locks.
        if (finished is null || !finished.IsCompleted) return;
        // Cleared before the fault check so a failed render is reported only once.
        _rendering = null;
        // Nothing left to poll once the bank is built.
        SetProcess(false);

        if (finished.IsFaulted)
        {
            GD.PushError($"[audio] sound synthesis failed: {finished.Exception?.GetBaseException().Message}");
            return;
        }

        foreach (var (cue, takes) in finished.Result.Pcm)
        {
            // 32000 Hz mono must match the rate and channel count SfxSynth renders at, or cues
            // play at the wrong speed.
            _bank[cue] = System.Array.ConvertAll(takes, pcm => new AudioStreamWav
            {
                Format = AudioStreamWav.FormatEnum.Format16Bits,
                MixRate = 32000,
                Stereo = false,
                Data = pcm,
            });
        }
        GD.Print($"[audio] rendered {_bank.Count} sound cues in {finished.Result.Milliseconds} ms (worker)");
    }

    public override void _ExitTree()
    {
        // Clears the instance only if it is still this one, so a newer Sfx that has already
        // registered is left alone.
        if (ReferenceEquals(_instance, this)) _instance = null;
    }

    // --- Entry points used by game code --------------------------------------

    public static void Play(SfxCue cue, Vector3 where, float volumeDb = 0f) =>
        _instance?.PlayAt(cue, where, volumeDb);

    public static void PlayFlat(SfxCue cue, float volumeDb = 0f) => _instance?.PlayHere(cue, volumeDb);

    /// <summary>Which step to play for the ground underfoot.</summary>
    public static SfxCue Footstep(Surface surface) => surface switch
    {
        Surface.Dirt => SfxCue.FootDirt,
        Surface.Rock => SfxCue.FootRock,
        Surface.Sand => SfxCue.FootSand,
        Surface.Snow => SfxCue.FootSnow,
        Surface.Mud => SfxCue.FootMud,
        Surface.Wood => SfxCue.FootWood,
        _ => SfxCue.FootGrass,
    };

    /// <summary>The surface a biome's floor sounds like.</summary>
    public static Surface SurfaceOf(BiomeTable.Biome biome) => biome switch
    {
        BiomeTable.Biome.Beach or BiomeTable.Biome.Savanna or BiomeTable.Biome.Desert => Surface.Sand,
        BiomeTable.Biome.Rock or BiomeTable.Biome.Glacier or BiomeTable.Biome.Volcanic => Surface.Rock,
        BiomeTable.Biome.Snow or BiomeTable.Biome.Tundra => Surface.Snow,
        BiomeTable.Biome.Taiga or BiomeTable.Biome.Forest or BiomeTable.Biome.Rainforest => Surface.Dirt,
        BiomeTable.Biome.Swamp => Surface.Mud,
        _ => Surface.Grass,
    };

    // --- Bank ---------------------------------------------------------------

    private void PlayAt(SfxCue cue, Vector3 where, float volumeDb)
    {
        var mix = MixFor(cue);
        // Returns quietly until the bank is built, and also if rendering failed.
        if (!_bank.ContainsKey(cue)) return;

        // Beyond its reach from the camera nobody could hear it.
        var cam = GetViewport()?.GetCamera3D();
        // Squared distances skip a square root. Without a 3D camera the reach check is skipped and
        // the sound plays.
        if (cam is not null && cam.GlobalPosition.DistanceSquaredTo(where) > mix.Reach * mix.Reach) return;

        // Round-robin, skipping voices that are still going; when all are busy, the next
        // one in turn is cut off.
        for (var tried = 0; tried < _world.Count && _world[_nextWorld].Playing; tried++)
            _nextWorld = (_nextWorld + 1) % _world.Count;
        // If the loop ran through every voice without finding an idle one, this is the voice it
        // started on, and playing it cuts off whatever it held.
        var player = _world[_nextWorld];
        // Advance past the chosen voice so the next call starts its search one further on.
        _nextWorld = (_nextWorld + 1) % _world.Count;

        player.Stream = Take(cue);
        player.GlobalPosition = where;
        player.VolumeDb = mix.Db + volumeDb;
        player.MaxDistance = mix.Reach;
        // Full volume holds out to about an eighth of the reach: reach 400 gives a unit size of
        // 48, reach 1 is lifted to 1.
        player.UnitSize = Mathf.Max(1f, mix.Reach * 0.12f);
        player.PitchScale = Pitch(mix);
        player.Play();
    }

    private void PlayHere(SfxCue cue, float volumeDb)
    {
        if (!_bank.ContainsKey(cue)) return;
        var mix = MixFor(cue);
        // The flat pool never checks Playing: the next voice in turn is always taken, even if it
        // is still sounding.
        var player = _flat[_nextFlat];
        _nextFlat = (_nextFlat + 1) % _flat.Count;
        player.Stream = Take(cue);
        player.VolumeDb = mix.Db + volumeDb;
        player.PitchScale = Pitch(mix);
        player.Play();
    }

    /// <summary>
    /// A spread of 0.08 picks a pitch scale between 0.92 and 1.08; zero always gives exactly 1.
    /// </summary>
    private float Pitch(Mix mix) =>
        mix.PitchSpread <= 0f ? 1f : _rng.RandfRange(1f - mix.PitchSpread, 1f + mix.PitchSpread);

    /// <summary>A random take, never the one just played.</summary>
    private AudioStreamWav Take(SfxCue cue)
    {
        var takes = _bank[cue];
        // -1 matches no take, so the first play of a cue may pick any of them.
        var last = _lastTake.GetValueOrDefault(cue, -1);
        var take = _rng.RandiRange(0, takes.Length - 1);
        // Only a repeat of the previous take moves on by one, so with takes 0..2 and last 2, a
        // draw of 2 plays 0. A cue with a single take repeats it.
        if (takes.Length > 1 && take == last) take = (take + 1) % takes.Length;
        _lastTake[cue] = take;
        return takes[take];
    }

    private static Rendered RenderAll()
    {
        var watch = Stopwatch.StartNew();
        var result = new Dictionary<SfxCue, byte[][]>();
        foreach (var cue in System.Enum.GetValues<SfxCue>())
        {
            // VariantsOf gives the number of takes for each cue. Take needs at least one, or the
            // random index would fall outside the array.
            var takes = new byte[SfxSynth.VariantsOf(cue)][];
            for (var take = 0; take < takes.Length; take++) takes[take] = ToPcm16(SfxSynth.Render(cue, take));
            result[cue] = takes;
        }
        return new(result, watch.ElapsedMilliseconds);
    }

    private static byte[] ToPcm16(float[] samples)
    {
        var pcm = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // Scale by 32767 so a sample of 1.0 maps to the top of the range; with a gain above
            // 1.0 the clamp holds it there, so 1.2 becomes 32767 instead of wrapping.
            var value = (int)MathF.Round(samples[i] * 32767f);
            // The cast to ushort keeps the two's-complement bits of the signed value, so -1
            // becomes 0xFFFF and splits into the bytes FF FF.
            var word = (ushort)System.Math.Clamp(value, -32768, 32767);
            // Low byte first: the 16-bit data handed to AudioStreamWav is little-endian.
            pcm[i * 2] = (byte)(word & 0xFF);
            pcm[i * 2 + 1] = (byte)(word >> 8);
        }
        return pcm;
    }

    // --- UI -----------------------------------------------------------------

    private void WireButton(Node node)
    {
        if (node is not BaseButton button) return;
        // The meta mark stops a button from being wired twice if it leaves and re-enters the tree,
        // which would make it click twice.
        if (button.HasMeta("sfx_wired")) return;
        button.SetMeta("sfx_wired", true);
        // Clicks are flat, so they sound the same wherever the camera is.
        button.Pressed += () => PlayHere(SfxCue.UiClick, 0f);
    }
}
