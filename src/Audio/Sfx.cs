using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Audio;

/// <summary>
/// The game's autoload sound desk.
///
/// Every cue is synthesized: <see cref="SfxSynth"/> renders each one on a worker
/// at startup. Sampled takes found under <c>res://Assets/Audio/Sfx</c> then
/// replace that cue's synthesized takes.
///
/// Two front doors, because sounds come from two kinds of place:
///   worldly (footsteps, a swing, a hit, pickup) — <see cref="Play"/> spatializes
///     them on a pool of 3D voices, attenuated by distance.
///   flat (a click, the heartbeat under a bleed) — <see cref="PlayFlat"/> plays on
///     plain voices that need no distance to fall off.
///
/// Each cue's output level, reach and pitch spread ride in <see cref="Mix"/>.
///
/// Voice pools are fixed (<see cref="WorldVoices"/> + <see cref="FlatVoices"/>).
/// Consecutive repeats rotate between <see cref="SfxSynth.VariantsOf"/> takes so a
/// footfall or a swing doesn't buzz.
/// </summary>
public sealed partial class Sfx : Node
{
    private const int WorldVoices = 32;
    private const int FlatVoices = 8;

    private static Sfx? _instance;

    /// <summary>
    /// A cue is absent until rendering finishes, and plays requested before then are dropped.
    /// </summary>
    private readonly Dictionary<SfxCue, AudioStream[]> _bank = [];
    private readonly Dictionary<SfxCue, int> _lastTake = [];
    private readonly List<AudioStreamPlayer3D> _world = [];
    private readonly List<AudioStreamPlayer> _flat = [];
    private readonly RandomNumberGenerator _rng = new();

    /// <summary>
    /// Raw PCM renders waiting to become playable streams. Rendering runs on a
    /// worker task; the AudioStreamWav wrapping happens on the main thread once
    /// the bytes arrive.
    /// </summary>
    private System.Threading.Tasks.Task<Rendered>? _rendering;

    /// <summary>
    /// Sampled takes from <c>res://Assets/Audio/Sfx</c> replace that cue's
    /// synthesized takes. Cues without files, or whose files all fail to load,
    /// keep the synthesized ones. Loading runs in the background, a few files at
    /// a time.
    /// </summary>
    private ulong _overrideStartUsec;
    private int _overriddenCues;
    private int _totalOverrideTakes;
    private bool _loadingOverrides;
    private readonly Queue<(SfxCue Cue, string Path)> _pendingTakes = new();
    private readonly List<(SfxCue Cue, string Path)> _inFlightTakes = [];
    private readonly Dictionary<SfxCue, List<AudioStream>> _loadedTakes = [];
    private readonly Dictionary<SfxCue, int> _expectedTakes = [];
    private int _nextWorld;
    private int _nextFlat;
    // Voices still ringing a choking cue: a repeat of the same cue close by
    // fades the earlier one out over ChokeSeconds.
    private readonly List<(AudioStreamPlayer3D Voice, SfxCue Cue, Vector3 At)> _ringing = [];
    /// <summary>
    /// A voice listed here is already fading and is not given a second fade.
    /// </summary>
    private readonly Dictionary<AudioStreamPlayer3D, Tween> _fades = [];
    private const float ChokeSeconds = 0.12f;

    /// <summary>A round passing within this distance of the listener whizzes.</summary>
    public const float WhizRange = 6f;

    // A listener closer than this to the shooter hears no whiz.
    private const float WhizShooterRange = 15f;

    /// <summary>Speed of sound in m/s; a distant shot arrives late.</summary>
    public const float SoundSpeed = 343f;
    /// <summary>
    /// Within 30 m a shot plays at once; at that range its travel time would be under 0.09 s.
    /// </summary>
    private const float DelayFreeRange = 30f;

    /// <summary>
    /// The physics layers that occlude sound between a source and the listener.
    /// </summary>
    public const uint OcclusionMask = 577u;

    /// <summary>
    /// Db adds to the caller's volume. Reach is both the culling distance and the voice's
    /// MaxDistance. PitchSpread is the plus-or-minus fraction around pitch 1.
    /// </summary>
    private readonly record struct Mix(float Db, float Reach, float PitchSpread);

    private sealed record Rendered(Dictionary<SfxCue, byte[][]> Pcm, long Milliseconds);

    /// <summary>
    /// These cues both choke their own repeats and are the only cues delayed by distance.
    /// </summary>
    private static bool Chokes(SfxCue cue) => cue is SfxCue.Gunshot or SfxCue.RifleShot
        or SfxCue.GunshotFar or SfxCue.RifleShotFar or SfxCue.ShotgunShot
        or SfxCue.HuntingRifleShot or SfxCue.RevolverShot;

    public static float GainDb(SfxCue cue) => MixFor(cue).Db;

    /// <summary>
    /// Cues not listed fall back to -6 dB, a 30 m reach and a 0.05 pitch spread.
    /// </summary>
    private static Mix MixFor(SfxCue cue) => cue switch
    {
        SfxCue.FootGrass => new Mix(-10f, 22f, 0.08f),
        SfxCue.FootDirt => new Mix(-10f, 22f, 0.08f),
        SfxCue.FootSand => new Mix(-10f, 22f, 0.08f),
        SfxCue.FootMud => new Mix(-10f, 22f, 0.08f),
        SfxCue.FootRock => new Mix(-11f, 24f, 0.08f),
        SfxCue.FootSnow => new Mix(-11f, 24f, 0.08f),
        SfxCue.FootWood => new Mix(-11f, 24f, 0.08f),
        SfxCue.FootLeaves => new Mix(-10f, 22f, 0.08f),
        SfxCue.FootGravel => new Mix(-11f, 24f, 0.08f),
        SfxCue.FootIce => new Mix(-11f, 24f, 0.08f),
        SfxCue.Wade => new Mix(-9f, 25f, 0.10f),
        SfxCue.SwimStroke => new Mix(-9f, 25f, 0.10f),
        SfxCue.Splash => new Mix(-4f, 40f, 0.10f),
        SfxCue.Land => new Mix(-8f, 25f, 0.06f),

        SfxCue.SwingLight => new Mix(-9f, 20f, 0.08f),
        SfxCue.SwingHeavy => new Mix(-6f, 25f, 0.06f),
        SfxCue.HitFlesh => new Mix(-3f, 35f, 0.10f),
        SfxCue.HitWood => new Mix(-2f, 60f, 0.06f),
        SfxCue.HitDull => new Mix(-8f, 30f, 0.06f),
        SfxCue.TreeCreak => new Mix(-3f, 90f, 0.08f),
        SfxCue.TreeCrash => new Mix(0f, 160f, 0.10f),

        SfxCue.Place => new Mix(-4f, 40f, 0.06f),
        SfxCue.PieceHit => new Mix(-3f, 60f, 0.08f),
        SfxCue.PieceBreak => new Mix(0f, 90f, 0.08f),

        SfxCue.Pickup => new Mix(-12f, 10f, 0.02f),
        SfxCue.CraftDone => new Mix(-10f, 10f, 0f),
        SfxCue.UiClick => new Mix(-16f, 10f, 0.04f),

        SfxCue.Hurt => new Mix(-4f, 25f, 0.03f),
        SfxCue.HurtFemale => new Mix(-4f, 25f, 0.03f),
        SfxCue.ZombieGroan => new Mix(-4f, 45f, 0.10f),
        SfxCue.ZombieSnarl => new Mix(-2f, 40f, 0.08f),

        SfxCue.Gunshot => new Mix(2f, 400f, 0.05f),
        SfxCue.DryFire => new Mix(-13f, 12f, 0.04f),
        SfxCue.MagOut => new Mix(-9f, 15f, 0.05f),
        SfxCue.MagIn => new Mix(-7f, 15f, 0.05f),
        SfxCue.SlideRack => new Mix(-2f, 18f, 0.04f),
        SfxCue.BulletImpact => new Mix(-6.5f, 45f, 0.12f),
        SfxCue.HeartLub => new Mix(-0.5f, 1f, 0.03f),
        SfxCue.HeartDub => new Mix(-4f, 1f, 0.03f),

        SfxCue.BreathIn => new Mix(-16f, 10f, 0.03f),
        SfxCue.BreathOut => new Mix(-14f, 10f, 0.03f),
        SfxCue.BreathInFemale => new Mix(-16f, 10f, 0.03f),
        SfxCue.BreathOutFemale => new Mix(-14f, 10f, 0.03f),
        SfxCue.RifleShot => new Mix(3f, 550f, 0.04f),
        SfxCue.ShotgunShot => new Mix(3f, 600f, 0.04f),
        SfxCue.HuntingRifleShot => new Mix(4f, 700f, 0.04f),
        SfxCue.RevolverShot => new Mix(3f, 450f, 0.04f),
        SfxCue.Explosion => new Mix(6f, 900f, 0.08f),
        SfxCue.MetalCrash => new Mix(6f, 120f, 0.08f),
        SfxCue.Ricochet => new Mix(1.5f, 60f, 0.15f),
        SfxCue.BulletWhiz => new Mix(1.5f, 40f, 0.10f),
        SfxCue.BrassHard => new Mix(1f, 25f, 0.10f),

        SfxCue.BrassSoft => new Mix(-14f, 15f, 0.10f),
        SfxCue.BulletMetal => new Mix(-6.5f, 55f, 0.10f),
        SfxCue.BulletWood => new Mix(-3.5f, 45f, 0.10f),
        SfxCue.BulletStone => new Mix(-8f, 50f, 0.10f),
        SfxCue.BulletDirt => new Mix(-8f, 35f, 0.10f),
        SfxCue.GunDraw => new Mix(-8.5f, 14f, 0.04f),
        SfxCue.GunHolster => new Mix(-12.5f, 14f, 0.04f),
        SfxCue.BoltLock => new Mix(-4f, 22f, 0.04f),
        SfxCue.BulletSnow => new Mix(-17f, 30f, 0.10f),
        SfxCue.BulletWater => new Mix(3.5f, 40f, 0.10f),
        SfxCue.RoundIn => new Mix(-14f, 8f, 0.06f),
        SfxCue.ChargingHandle => new Mix(-14.5f, 18f, 0.04f),

        SfxCue.BoltCycle => new Mix(-12.5f, 18f, 0.04f),
        SfxCue.RifleMagOut => new Mix(-12f, 16f, 0.05f),
        SfxCue.RifleMagIn => new Mix(-12.5f, 16f, 0.05f),
        SfxCue.RifleDryFire => new Mix(-6.5f, 14f, 0.04f),
        SfxCue.AimCloth => new Mix(-12.5f, 8f, 0.06f),
        SfxCue.GunshotFar => new Mix(8.5f, 900f, 0.04f),
        SfxCue.RifleShotFar => new Mix(7.5f, 1500f, 0.04f),

        SfxCue.StoneCrumble => new Mix(4.5f, 60f, 0.08f),

        SfxCue.Eat => new Mix(1.5f, 16f, 0.05f),
        SfxCue.Drink => new Mix(2f, 16f, 0.05f),

        SfxCue.PickupStone => new Mix(-5.5f, 10f, 0.02f),
        SfxCue.PickupOrganic => new Mix(-14f, 10f, 0.02f),
        SfxCue.PickupWood => new Mix(-11.5f, 10f, 0.02f),
        SfxCue.PickupMetal => new Mix(-6f, 10f, 0.02f),
        SfxCue.PickupFabric => new Mix(-7f, 10f, 0.02f),

        SfxCue.CraftWorkbench => new Mix(-9f, 14f, 0.02f),
        SfxCue.CraftForge => new Mix(-1f, 14f, 0.02f),
        SfxCue.CraftCampfire => new Mix(2f, 14f, 0.02f),
        SfxCue.FoliageBrush => new Mix(-8.5f, 16f, 0.08f),

        SfxCue.WolfHowl => new Mix(1f, 90f, 0.06f),
        SfxCue.WolfSnarl => new Mix(1.5f, 40f, 0.08f),
        SfxCue.BovineMoo => new Mix(-2f, 50f, 0.07f),
        SfxCue.BovineBellow => new Mix(2f, 65f, 0.06f),
        SfxCue.HorseWhinny => new Mix(2.5f, 60f, 0.07f),
        SfxCue.HorseSnort => new Mix(-4f, 30f, 0.06f),
        SfxCue.DonkeyBray => new Mix(5f, 65f, 0.08f),
        SfxCue.DeerBleat => new Mix(-1f, 35f, 0.08f),
        SfxCue.DeerSnort => new Mix(1.5f, 45f, 0.06f),
        SfxCue.StagBugle => new Mix(4.5f, 85f, 0.06f),
        SfxCue.CanineBark => new Mix(2.5f, 45f, 0.08f),
        SfxCue.CanineYip => new Mix(0.5f, 35f, 0.09f),
        SfxCue.FoxBark => new Mix(1.5f, 40f, 0.08f),
        SfxCue.AlpacaHum => new Mix(-1.5f, 25f, 0.05f),

        SfxCue.BowDraw => new Mix(-10f, 12f, 0.05f),
        SfxCue.BowRelease => new Mix(2.5f, 35f, 0.06f),
        SfxCue.BowNock => new Mix(-14f, 8f, 0.04f),
        SfxCue.CrossbowRelease => new Mix(6f, 50f, 0.05f),
        SfxCue.CrossbowSpan => new Mix(-8.5f, 15f, 0.04f),
        SfxCue.ArrowHit => new Mix(1f, 30f, 0.08f),
        SfxCue.JetEject => new Mix(5.5f, 650f, 0.05f),
        SfxCue.ParachuteOpen => new Mix(3.5f, 140f, 0.06f),
        SfxCue.ParachuteClose => new Mix(-4f, 35f, 0.07f),
        SfxCue.BirdFlush => new Mix(-2.5f, 40f, 0.07f),
        SfxCue.BirdAlarm => new Mix(-9f, 50f, 0.08f),
        SfxCue.GooseCall => new Mix(6.5f, 500f, 0.08f),

        SfxCue.FuelPour => new Mix(-5f, 18f, 0.08f),
        SfxCue.MatchStrike => new Mix(0.5f, 16f, 0.07f),
        SfxCue.FuelIgnite => new Mix(-0.5f, 55f, 0.09f),

        SfxCue.BossRoar => new Mix(6f, 95f, 0.06f),
        SfxCue.BossStomp => new Mix(6f, 90f, 0.08f),
        SfxCue.AcidSpit => new Mix(0f, 55f, 0.10f),
        SfxCue.AcidSizzle => new Mix(4.5f, 32f, 0.12f),

        _ => new Mix(-6f, 30f, 0.05f),
    };

    public override void _EnterTree()
    {
        Core.App.LaunchOptions.Parse();
        if (Core.App.LaunchOptions.Silent)
        {
            return;
        }

        // In silent mode _instance stays null, so every static entry point returns without sound.
        _instance = this;
        // This runs in _EnterTree, ahead of _Ready, where every voice is placed on the SFX bus.
        AudioBuses.Ensure();
    }

    public override void _Ready()
    {
        // The silent check repeats here so that no voices, worker task or button hook are created.
        if (Zalteno.Core.App.LaunchOptions.Silent)
        {
            SetProcess(false);
            return;
        }

        // Synthesis starts before the voices are built and overlaps the rest of startup. RenderAll
        // touches no node.
        _rendering = System.Threading.Tasks.Task.Run(RenderAll);

        for (int i = 0; i < WorldVoices; i++)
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

        for (int i = 0; i < FlatVoices; i++)
        {
            var voice = new AudioStreamPlayer { Name = $"Flat{i}", Bus = "SFX" };
            AddChild(voice);
            _flat.Add(voice);
        }

        AddChild(new AcousticProbe { Name = "AcousticProbe" });
        AddChild(new MusicDirector { Name = "MusicDirector" });

        // Every button that enters the tree clicks.
        GetTree().NodeAdded += WireButton;
    }

    public override void _Process(double delta)
    {
        // Processing stays on while the worker runs, and each frame only checks whether it has
        // finished.
        if (_rendering is not null)
        {
            if (!_rendering.IsCompleted)
            {
                return;
            }

            var rendering = _rendering;
            _rendering = null;
            if (rendering.IsFaulted)
            {
                GD.PrintErr("[audio] sound synthesis failed: " + rendering.Exception?.GetBaseException().Message);
                // With no bank, every play is dropped, since both play paths return for a cue
                // missing from _bank.
                SetProcess(false);
                return;
            }

            foreach (var (cue, takes) in rendering.Result.Pcm)
            {
                // Each take is read as 32 kHz mono 16-bit audio, so 16000 samples play for half a
                // second.
                _bank[cue] = Array.ConvertAll<byte[], AudioStream>(takes, pcm => new AudioStreamWav
                {
                    Format = AudioStreamWav.FormatEnum.Format16Bits,
                    MixRate = 32000,
                    Stereo = false,
                    Data = pcm,
                });
            }

            GD.Print($"[audio] rendered {_bank.Count} synthesized sound cues in {rendering.Result.Milliseconds} ms (worker)");
            // Sampled overrides start only after the synthesized bank is filled, so the loop above
            // can never overwrite a sampled take with a synthesized one.
            BeginSampledOverrides();
        }

        if (_loadingOverrides)
        {
            StepSampledOverrides();
            return;
        }

        // Nothing is left to wait for, so per-frame processing stops.
        SetProcess(false);
    }

    public override void _ExitTree()
    {
        // The field is cleared only when this node is the one registered, so another desk leaving
        // the tree does not unhook the active one.
        if (_instance == this) _instance = null;
    }

    /// <summary>
    /// Plays a worldly cue at a point. A shot past <see cref="DelayFreeRange"/>
    /// arrives after its travel time, and a shot with a distant layer blends
    /// its near and far takes by the listener's distance.
    /// </summary>
    public static void Play(SfxCue cue, Vector3 where, float volumeDb = 0f)
    {
        var sfx = _instance;
        if (sfx is null)
        {
            return;
        }

        float delay = 0f;
        float distance = 0f;
        if (PlayerEars.HeardFrom(sfx.GetViewport()) is { } ear)
        {
            distance = ear.DistanceTo(where);
            delay = TravelDelay(cue, distance);
        }

        SfxCue? far = ShotLayers.FarOf(cue);
        // Both shares come from the distance at the moment of the call, so a delayed shot keeps
        // the blend it was fired with.
        float nearDb = far.HasValue ? ShotLayers.Db(ShotLayers.NearShare(distance)) : 0f;
        float farShare = far.HasValue ? ShotLayers.FarShare(distance) : 0f;

        void Sound()
        {
            // A cue without a far layer always plays its near take. With a far layer, either layer
            // whose share is below 0.02 is skipped.
            if (!far.HasValue || ShotLayers.NearShare(distance) >= ShotLayers.AudibleShare)
            {
                sfx.PlayAt(cue, where, volumeDb + nearDb);
            }

            if (far is { } farCue && farShare >= ShotLayers.AudibleShare)
            {
                sfx.PlayAt(farCue, where, volumeDb + ShotLayers.Db(farShare));
            }
        }

        if (delay <= 0f)
        {
            Sound();
            return;
        }

        sfx.GetTree().CreateTimer(delay).Timeout += () =>
        {
            // The timer can outlive the desk, and a freed desk plays nothing.
            if (IsInstanceValid(sfx)) Sound();
        };
    }

    public static SfxCue ImpactCue(Core.Actor.Equipment.GunFx.Impact impact) => impact switch
    {
        Core.Actor.Equipment.GunFx.Impact.Flesh => SfxCue.HitFlesh,
        Core.Actor.Equipment.GunFx.Impact.Metal => SfxCue.BulletMetal,
        Core.Actor.Equipment.GunFx.Impact.Wood => SfxCue.BulletWood,
        Core.Actor.Equipment.GunFx.Impact.Stone => SfxCue.BulletStone,
        Core.Actor.Equipment.GunFx.Impact.Ground => SfxCue.BulletDirt,
        Core.Actor.Equipment.GunFx.Impact.Snow => SfxCue.BulletSnow,
        Core.Actor.Equipment.GunFx.Impact.Water => SfxCue.BulletWater,
        Core.Actor.Equipment.GunFx.Impact.Foliage => SfxCue.FoliageBrush,
        _ => SfxCue.BulletImpact,
    };

    // Spent brass rings on hard ground and thuds on soft.
    public static SfxCue BrassCue(Surface surface) =>
        surface is Surface.Rock or Surface.Wood or Surface.Gravel or Surface.Ice
            ? SfxCue.BrassHard
            : SfxCue.BrassSoft;

    /// <summary>
    /// The point on a shot's path closest to the listener, if the round passes
    /// within <see cref="WhizRange"/> of a listener at least
    /// <see cref="WhizShooterRange"/> from the shooter.
    /// </summary>
    public static bool WhizPoint(Vector3 from, Vector3 to, Vector3 listener, out Vector3 point)
    {
        point = default;
        Vector3 path = to - from;
        float lengthSquared = path.LengthSquared();
        // Paths shorter than 1 m are rejected, which also keeps the division below away from a
        // near-zero length.
        if (lengthSquared < 1f || from.DistanceSquaredTo(listener) < WhizShooterRange * WhizShooterRange)
        {
            return false;
        }

        // For example, with the shooter at (0,0,0), the round ending at (0,0,100) and the listener
        // at (3,0,50), along is 0.5. The point is (0,0,50), 3 m from the listener, so the round
        // whizzes.
        float along = (listener - from).Dot(path) / lengthSquared;
        // Only a closest point strictly between the muzzle and the end of the path counts. A
        // listener behind the shooter or beyond the impact hears nothing.
        if (along <= 0f || along >= 1f)
        {
            return false;
        }

        point = from + path * along;
        return point.DistanceSquaredTo(listener) <= WhizRange * WhizRange;
    }

    public static void Whiz(Vector3 from, Vector3 to)
    {
        if (_instance is null)
        {
            return;
        }

        if (PlayerEars.HeardFrom(_instance.GetViewport()) is { } ear && WhizPoint(from, to, ear, out var point))
        {
            _instance.PlayAt(SfxCue.BulletWhiz, point, 0f);
        }
    }

    // Only shots travel: beyond DelayFreeRange they arrive at the speed of sound.
    public static float TravelDelay(SfxCue cue, float distance)
    {
        // The negated comparison also sends a NaN distance to no delay. For example, a shot 343 m
        // away lands 1 s late, one at 100 m about 0.29 s late, and one at 30 m or less at once.
        if (!Chokes(cue) || !(distance > DelayFreeRange))
        {
            return 0f;
        }

        return distance / SoundSpeed;
    }

    /// <summary>
    /// Plays a cue on a plain, non-spatial voice: no occlusion, no travel delay.
    /// </summary>
    public static void PlayFlat(SfxCue cue, float volumeDb = 0f) => _instance?.PlayHere(cue, volumeDb);

    public static SfxCue Footstep(Surface surface) => surface switch
    {
        Surface.Dirt => SfxCue.FootDirt,
        Surface.Rock => SfxCue.FootRock,
        Surface.Sand => SfxCue.FootSand,
        Surface.Snow => SfxCue.FootSnow,
        Surface.Mud => SfxCue.FootMud,
        Surface.Wood => SfxCue.FootWood,
        Surface.Leaves => SfxCue.FootLeaves,
        Surface.Gravel => SfxCue.FootGravel,
        Surface.Ice => SfxCue.FootIce,
        _ => SfxCue.FootGrass,
    };

    /// <summary>
    /// Which pickup sound an item's material earns — chosen by what the thing
    /// IS, not painted on by the caller. Order matters: the substance a name
    /// carries outranks its category. Unmatched falls through to the plain
    /// pickup cue.
    /// </summary>
    public static SfxCue PickupCue(Items.ItemDefinition? def)
    {
        if (def is null) return SfxCue.Pickup;
        string id = def.Id.ToLowerInvariant();

        // Role, not material, comes first: a cloth vest is clothing; lead is ammunition.
        if (def.Category == Items.ItemCategory.Clothing) return SfxCue.PickupFabric;
        if (def.Category == Items.ItemCategory.Ammunition) return SfxCue.PickupMetal;
        // The order of these checks decides overlaps. "iron_ore" contains "ore", so it is read as
        // stone before the metal check sees "iron".
        if (id.Contains("flint") || id.Contains("stone") || id.Contains("clay") || id.Contains("obsidian") || id.Contains("ore") || id.Contains("coal") || id.Contains("brick")) return SfxCue.PickupStone;
        if (id.Contains("copper") || id.Contains("iron") || id.Contains("metal") || id.Contains("nail") || id.Contains("wire") || id.Contains("turbine") || id.Contains("jerry_can") || id.Contains("can") || id.Contains("battery") || id.Contains("knife") || id.Contains("gun") || id.Contains("rifle") || id.Contains("kloc") || id.Contains("ark") || id.Contains("scrap")) return SfxCue.PickupMetal;
        if (id.Contains("wood") || id.Contains("log") || id.Contains("plank") || id.Contains("stick") || id.Contains("twig") || id.Contains("bark") || id.Contains("handle")) return SfxCue.PickupWood;
        if (id.Contains("cloth") || id.Contains("fiber") || id.Contains("fibre") || id.Contains("leather") || id.Contains("bandage") || id.Contains("satchel") || id.Contains("rope") || id.Contains("cord") || id.Contains("hide")) return SfxCue.PickupFabric;
        if (id.Contains("berry") || id.Contains("berries") || id.Contains("meat") || id.Contains("apple") || id.Contains("flower") || id.Contains("herb") || id.Contains("mushroom") || id.Contains("plant") || id.Contains("seed")) return SfxCue.PickupOrganic;

        // Building items are matched only by prefix; any other building item falls to the plain
        // pickup cue.
        return def.Category switch
        {
            Items.ItemCategory.Building when id.StartsWith("stone_")   => SfxCue.PickupStone,
            Items.ItemCategory.Building when id.StartsWith("wood_")    => SfxCue.PickupWood,
            Items.ItemCategory.Tool or Items.ItemCategory.Weapon       => SfxCue.PickupMetal,
            Items.ItemCategory.Consumable                              => SfxCue.PickupOrganic,
            Items.ItemCategory.Container                               => SfxCue.PickupFabric,
            _ => SfxCue.Pickup,
        };
    }

    /// <summary>
    /// The bench's own voice — the one CraftDone used to carry for every
    /// station. Unknown stations keep that original confirmation.
    /// </summary>
    public static SfxCue CraftCue(string? stationId) => stationId?.ToLowerInvariant() switch
    {
        "workbench" => SfxCue.CraftWorkbench,
        "forge"     => SfxCue.CraftForge,
        "gunsmith"  => SfxCue.CraftWorkbench, // a bench of metal and fittings
        "campfire"  => SfxCue.CraftCampfire,
        _           => SfxCue.CraftDone,
    };

    /// <summary>
    /// The female body's own voice: it gasps and exhales in a woman's register —
    /// the male body keeps the original breath and hurt cues, and every other cue
    /// is bodiless and shared.
    /// </summary>
    public static SfxCue Voiced(SfxCue cue, Core.App.BodyType body) => body == Core.App.BodyType.Female
        ? cue switch
        {
            SfxCue.Hurt => SfxCue.HurtFemale,
            SfxCue.BreathIn => SfxCue.BreathInFemale,
            SfxCue.BreathOut => SfxCue.BreathOutFemale,
            _ => cue,
        }
        : cue;

    /// <summary>
    /// The surface a footfall reports for a biome — coarser than the renderer's
    /// textures.
    /// </summary>
    public static Surface SurfaceOf(Zalteno.Core.World.Gen.BiomeTable.Biome biome) => biome switch
    {
        Zalteno.Core.World.Gen.BiomeTable.Biome.Beach => Surface.Sand,
        Zalteno.Core.World.Gen.BiomeTable.Biome.Desert => Surface.Sand,
        Zalteno.Core.World.Gen.BiomeTable.Biome.Savanna => Surface.Grass,
        Zalteno.Core.World.Gen.BiomeTable.Biome.Rock => Surface.Rock,
        Zalteno.Core.World.Gen.BiomeTable.Biome.Volcanic => Surface.Gravel,
        Zalteno.Core.World.Gen.BiomeTable.Biome.Glacier => Surface.Ice,
        Zalteno.Core.World.Gen.BiomeTable.Biome.Snow or Zalteno.Core.World.Gen.BiomeTable.Biome.Tundra => Surface.Snow,
        Zalteno.Core.World.Gen.BiomeTable.Biome.Taiga or Zalteno.Core.World.Gen.BiomeTable.Biome.Forest or Zalteno.Core.World.Gen.BiomeTable.Biome.Rainforest => Surface.Leaves,
        Zalteno.Core.World.Gen.BiomeTable.Biome.Swamp => Surface.Mud,
        _ => Surface.Grass,
    };

    /// <summary>
    /// The surface a footfall reports under the weather: snow cover reads as
    /// snow (glaciers stay ice), and wet sand, grass or leaves read as mud. A
    /// sheltered spot keeps the biome's own surface.
    /// </summary>
    public static Surface SurfaceOf(Core.World.Gen.BiomeTable.Biome biome, float snowCover, float wetness, bool sheltered = false)
    {
        // Shelter skips both weather checks.
        if (sheltered) return SurfaceOf(biome);
        // Snow cover above 0.15 overrides every biome except Glacier, which keeps its ice.
        if (snowCover > 0.15f && biome != Core.World.Gen.BiomeTable.Biome.Glacier) return Surface.Snow;
        var terrain = SurfaceOf(biome);
        // Wetness above 0.35 turns only sand, grass and leaves to mud. For example, a wet desert
        // reads as mud, while a wet volcanic slope stays gravel.
        if (wetness > 0.35f && terrain is Surface.Sand or Surface.Grass or Surface.Leaves) return Surface.Mud;
        return terrain;
    }

    // A worldly cue, heard only where a listener is.
    private void PlayAt(SfxCue cue, Vector3 where, float volumeDb)
    {
        var mix = MixFor(cue);

        if (!_bank.ContainsKey(cue))
        {
            return;
        }

        {
            Vector3 hear;
            var tunnel = PlayerEars.HeardFrom(GetViewport());
            // Reach is culled only when a listener exists; with no listener the cue still plays.
            if (tunnel.HasValue)
            {
                hear = tunnel.GetValueOrDefault();
                if (hear.DistanceSquaredTo(where) > mix.Reach * mix.Reach)
                {
                    return;
                }
            }
        }

        // Prefer an idle voice; when every voice is busy, the next in turn is taken.
        for (int tried = 0; tried < _world.Count && _world[_nextWorld].Playing; tried++)
        {
            _nextWorld = (_nextWorld + 1) % _world.Count;
        }

        // If the scan found no idle voice, the one next in turn is cut off. The cursor then moves
        // past it, so the following search starts from the next voice.
        var voice = _world[_nextWorld];
        _nextWorld = (_nextWorld + 1) % _world.Count;

        // A voice taken from the pool may still carry a choke fade. Killing that fade first keeps
        // its callback from stopping the new sound.
        if (_fades.Remove(voice, out var ringsDown)) ringsDown.Kill();

        if (Chokes(cue)) Choke(cue, where, voice);

        var occluded = WallsBetween(where);
        // Bus, level, position and pitch are all set on every play because the voices are shared
        // across cues.
        voice.Bus = Acoustics.OcclusionBus(occluded);
        voice.Stream = Take(cue);
        voice.GlobalPosition = where;
        voice.VolumeDb = mix.Db + volumeDb + Acoustics.OcclusionDb(occluded);
        // MaxDistance matches the culling reach, so a voice goes silent at the same distance where
        // a new play would be skipped.
        voice.MaxDistance = mix.Reach;
        // Unit size grows with reach, so long-reach cues fall off more slowly. A reach of 400
        // gives 48; a reach of 8 gives 0.96, which is raised to the floor of 1.
        voice.UnitSize = Mathf.Max(1f, mix.Reach * 0.12f);
        voice.PitchScale = Pitch(mix);
        voice.Play();
    }

    private int WallsBetween(Vector3 where)
    {
        if (PlayerEars.HeardFrom(GetViewport()) is not { } from)
        {
            return 0;
        }

        return CountWalls(from, where);
    }

    internal static int CountWalls(Vector3 from, Vector3 where)
    {
        var total = from.DistanceTo(where);
        if (!Acoustics.WorthCasting(total))
        {
            return 0;
        }

        Vector3 along = (where - from) / total;

        // Stop short of the source so its own collider doesn't count as a wall.
        var targetEar = where - along * 0.4f;

        int walls = 0;
        while (walls < Acoustics.MostWalls)
        {
            var cross = Core.World.Rays.Cast(null, from, targetEar, OcclusionMask);
            if (!cross.Collided)
            {
                break;
            }

            walls++;
            // Stepping 0.3 m past each hit keeps the next ray from striking the same surface
            // again. The loop counts at most two walls.
            from = cross.Position + along * 0.3f;
            // Within 0.5 m of the target (0.25 squared), or once past it, no further wall is
            // sought.
            if (from.DistanceSquaredTo(targetEar) < 0.25f)
            {
                break;
            }

            if ((targetEar - from).Dot(along) <= 0)
            {
                break;
            }
        }

        return walls;
    }

    // A repeat of a choking cue close by fades out the copies of it still ringing.
    private void Choke(SfxCue cue, Vector3 where, AudioStreamPlayer3D voice)
    {
        // Entries for voices that went quiet are dropped. So is the entry for the voice about to
        // be reused, since its old sound is being replaced.
        _ringing.RemoveAll(r => !r.Voice.Playing || r.Voice == voice);

        foreach (var (ringing, ringingCue, at) in _ringing)
        {
            // 4 is a squared distance, so only repeats within 2 m choke each other.
            if (ringingCue != cue || at.DistanceSquaredTo(where) > 4f || _fades.ContainsKey(ringing))
            {
                continue;
            }

            var fade = CreateTween();
            // The fade drops 40 dB below the current level over ChokeSeconds, then stops the voice
            // and removes it from _fades.
            fade.TweenProperty(ringing, "volume_db", ringing.VolumeDb - 40f, ChokeSeconds);
            fade.TweenCallback(Callable.From(() =>
            {
                ringing.Stop();
                _fades.Remove(ringing);
            }));
            _fades[ringing] = fade;
        }

        // Voices now fading leave the list, so a later repeat does not fade them again. The new
        // voice is recorded as the one still at full level.
        _ringing.RemoveAll(r => _fades.ContainsKey(r.Voice));
        _ringing.Add((voice, cue, where));
    }

    private void PlayHere(SfxCue cue, float volumeDb)
    {
        if (!_bank.ContainsKey(cue))
        {
            return;
        }

        var mix = MixFor(cue);
        // The flat pool takes voices strictly in turn, so a ninth overlapping flat sound cuts off
        // the oldest.
        var voice = _flat[_nextFlat];
        _nextFlat = (_nextFlat + 1) % _flat.Count;
        voice.Stream = Take(cue);
        voice.VolumeDb = mix.Db + volumeDb;
        voice.PitchScale = Pitch(mix);
        voice.Play();
    }

    /// <summary>
    /// A spread of 0.08 draws a pitch between 0.92 and 1.08. A spread of zero or less plays at
    /// exactly 1.
    /// </summary>
    private float Pitch(Mix mix) =>
        mix.PitchSpread <= 0f ? 1f : _rng.RandfRange(1f - mix.PitchSpread, 1f + mix.PitchSpread);

    // A random take, never the same one twice in a row.
    private AudioStream Take(SfxCue cue)
    {
        var takes = _bank[cue];
        int last = _lastTake.GetValueOrDefault(cue, -1);
        // For example, with three takes and a last pick of 2, a draw of 2 becomes 0. A cue with a
        // single take always plays take 0.
        int pick = _rng.RandiRange(0, takes.Length - 1);
        if (takes.Length > 1 && pick == last)
        {
            pick = (pick + 1) % takes.Length;
        }

        _lastTake[cue] = pick;
        return takes[pick];
    }

    private void BeginSampledOverrides()
    {
        _overrideStartUsec = Time.GetTicksUsec();
        _overriddenCues = 0;
        _totalOverrideTakes = 0;

        foreach (var cue in Enum.GetValues<SfxCue>())
        {
            var files = SampleBank.FilesIn(SampleBank.FolderOf(cue));
            if (files.Count == 0)
            {
                continue;
            }

            // Only cues with at least one file are tracked; every other cue keeps its synthesized
            // takes untouched.
            _expectedTakes[cue] = files.Count;
            _loadedTakes[cue] = new List<AudioStream>(files.Count);
            foreach (var file in files)
            {
                _pendingTakes.Enqueue((cue, file));
            }
        }

        // With no sampled files at all, processing stops here.
        _loadingOverrides = _pendingTakes.Count > 0;
        if (!_loadingOverrides)
        {
            SetProcess(false);
        }
    }

    private void StepSampledOverrides()
    {
        // Once every file of a cue has settled, whatever loaded replaces its takes.
        void Settle(SfxCue cue)
        {
            // Every file of a cue counts down once, whether it loaded or failed, so the cue still
            // settles when some of its files never load.
            if (--_expectedTakes[cue] != 0)
            {
                return;
            }

            var loaded = _loadedTakes[cue];
            _loadedTakes.Remove(cue);
            _expectedTakes.Remove(cue);
            if (loaded.Count > 0)
            {
                // The whole take array is swapped at once, so a cue never plays a mix of sampled
                // and synthesized takes. _lastTake may now hold an index past the new array; it is
                // only compared, never used to index.
                _bank[cue] = loaded.ToArray();
                _overriddenCues++;
                _totalOverrideTakes += loaded.Count;
            }
        }

        // The loop walks backwards because finished entries are removed in place.
        for (int i = _inFlightTakes.Count - 1; i >= 0; i--)
        {
            var (cue, path) = _inFlightTakes[i];
            var status = ResourceLoader.LoadThreadedGetStatus(path);
            if (status == ResourceLoader.ThreadLoadStatus.InProgress)
            {
                continue;
            }

            _inFlightTakes.RemoveAt(i);
            if (status == ResourceLoader.ThreadLoadStatus.Loaded && ResourceLoader.LoadThreadedGet(path) is AudioStream stream)
            {
                _loadedTakes[cue].Add(stream);
            }
            else
            {
                GD.PrintErr("[audio] could not load " + path);
            }

            Settle(cue);
        }

        // At most BackgroundWorkers loads are in flight at once; the rest wait in the queue for
        // later frames.
        while (_pendingTakes.Count > 0 && _inFlightTakes.Count < Core.App.CpuBudget.BackgroundWorkers)
        {
            var (cue, path) = _pendingTakes.Dequeue();
            if (ResourceLoader.LoadThreadedRequest(path, "AudioStream", false, ResourceLoader.CacheMode.Reuse) == Error.Ok)
            {
                _inFlightTakes.Add((cue, path));
            }
            else
            {
                GD.PrintErr("[audio] could not queue threaded load for " + path);
                // A request that cannot be queued still settles its file, so its cue is not held
                // open forever.
                Settle(cue);
            }
        }

        if (_pendingTakes.Count == 0 && _inFlightTakes.Count == 0)
        {
            double ms = (Time.GetTicksUsec() - _overrideStartUsec) / 1000d;
            GD.Print($"[audio] loaded {_totalOverrideTakes} sampled takes across {_overriddenCues} cues from {"res://Assets/Audio/Sfx"} in {ms:0} ms (background)");
            _loadingOverrides = false;
            SetProcess(false);
        }
    }

    // Runs on a worker: draws every take of every cue into raw 16-bit PCM.
    private static Rendered RenderAll()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var pcm = new Dictionary<SfxCue, byte[][]>();
        foreach (var cue in Enum.GetValues<SfxCue>())
        {
            // The take count per cue comes from VariantsOf and sets how many takes Take picks
            // among.
            var takes = new byte[SfxSynth.VariantsOf(cue)][];
            for (int take = 0; take < takes.Length; take++)
            {
                takes[take] = ToPcm16(SfxSynth.Render(cue, take));
            }

            pcm[cue] = takes;
        }

        return new Rendered(pcm, clock.ElapsedMilliseconds);
    }

    private static byte[] ToPcm16(float[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // Rounding before clamping keeps out-of-range samples from wrapping: 1.2 becomes
            // 32767, and 0.5 becomes 16384.
            int sample = Math.Clamp((int)MathF.Round(samples[i] * 32767f), -32768, 32767);
            // The low byte comes first, so 16384 is written as 0x00, 0x40, the little-endian order
            // a 16-bit AudioStreamWav reads.
            bytes[i * 2] = (byte)(sample & 0xFF);
            bytes[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
        }

        return bytes;
    }

    private void WireButton(Node node)
    {
        if (node is not BaseButton button || button.HasMeta("sfx_wired"))
        {
            return;
        }

        // The meta flag keeps a button that leaves and re-enters the tree from gaining a second
        // click handler.
        button.SetMeta("sfx_wired", true);
        button.Pressed += () => PlayHere(SfxCue.UiClick, 0f);
    }
}
