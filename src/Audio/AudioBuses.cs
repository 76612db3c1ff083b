using Godot;
using Godot.Collections;

namespace Zalteno.Core.Audio;

/// Names of the game's audio buses and their setup. Music, SFX and Ambient all send
/// to the Master bus.
public static class AudioBuses
{
    public const string Master = "Master";
    public const string Music = "Music";
    public const string Sfx = "SFX";
    /// Room tone and field layers. Off Master beside Music, so its slider is its own.
    public const string Ambient = "Ambient";

    /// SFX heard through a boundary: a dulled bus that feeds SFX, so a source behind
    /// it can send here instead of to SFX directly.
    public const string SfxMuffled = "SFX Muffled";

    /// A wall between the source and the listener. Duller than Muffled, and also
    /// feeding SFX.
    public const string SfxWalled = "SFX Walled";
    /// <summary>
    /// Cutoffs of the two boundary buses; the lower cutoff makes Walled duller than Muffled.
    /// </summary>
    public const float MuffledBusHz = 1_800f;
    public const float WalledBusHz = 700f;

    /// Cutoff of the Master bus's underwater filter while muffled, and with the filter open.
    public const float MuffledCutoffHz = 650f;
    public const float OpenAirCutoffHz = 20_500f;

    private static AudioEffectLowPassFilter _underwaterFilter;
    private static int _filterEffectIndex = -1;
    private static bool _isMuffled;
    private static float _currentCutoff = OpenAirCutoffHz;

    public static bool IsMuffled => _isMuffled;
    public static float CurrentCutoffHz => _currentCutoff;

    /// <summary>
    /// Order matters: SFX must exist before the two boundary buses send to it and before the reverb
    /// is placed on it. Each step finds what already exists, so calling this again adds nothing
    /// twice.
    /// </summary>
    public static void Ensure()
    {
        Add(Music);
        Add(Sfx);
        Add(Ambient);
        AddLowPass(SfxMuffled, MuffledBusHz);
        AddLowPass(SfxWalled, WalledBusHz);
        EnsureReverb();
        EnsureUnderwaterFilter();
    }

    private static AudioEffectReverb _reverb;
    private static int _reverbIndex = -1;

    /// The reverb itself, for whatever decides what each room sounds like. Null until Ensure runs.
    public static AudioEffectReverb Reverb => _reverb;

    /// One reverb on the SFX bus: an existing one is reused, otherwise one is added
    /// dry and disabled.
    private static void EnsureReverb()
    {
        var bus = AudioServer.GetBusIndex(Interned.Name(Sfx));
        if (bus < 0) return;
        for (var i = 0; i < AudioServer.GetBusEffectCount(bus); i++)
        {
            // An existing reverb is taken over, so a repeated call never stacks a second one.
            if (AudioServer.GetBusEffect(bus, i) is AudioEffectReverb r) { _reverb = r; _reverbIndex = i; return; }
        }

        _reverb = new AudioEffectReverb { Dry = 1f, Spread = 1f, Hipass = 0.05f, Wet = 0f };
        // The count before adding is the new effect's index, because the effect is appended last.
        _reverbIndex = AudioServer.GetBusEffectCount(bus);
        AudioServer.AddBusEffect(bus, _reverb);
        // It starts disabled and fully dry, so nothing is heard until SetReverb gives it a wet
        // level above zero.
        AudioServer.SetBusEffectEnabled(bus, _reverbIndex, false);
    }

    /// Applies room size, damping and wet; the effect is enabled only while wet is above zero.
    public static void SetReverb(ReverbSettings settings)
    {
        if (_reverb == null) return;
        var bus = AudioServer.GetBusIndex(Interned.Name(Sfx));
        if (bus < 0 || _reverbIndex < 0) return;
        _reverb.RoomSize = settings.RoomSize;
        _reverb.Damping = settings.Damping;
        _reverb.Wet = settings.Wet;
        var on = settings.Wet > 0f;
        if (AudioServer.IsBusEffectEnabled(bus, _reverbIndex) != on) AudioServer.SetBusEffectEnabled(bus, _reverbIndex, on);
    }

    private static void AddLowPass(string name, float hz)
    {
        Add(name);
        // Runs even for a bus that already existed, so it always ends up feeding SFX rather than
        // the Master send that Add gives.
        AudioServer.SetBusSend(AudioServer.GetBusIndex(Interned.Name(name)), Sfx);
        var bus = AudioServer.GetBusIndex(Interned.Name(name));
        for (var i = 0; i < AudioServer.GetBusEffectCount(bus); i++)
        {
            // A filter already on the bus keeps its own cutoff, and hz is not applied to it.
            if (AudioServer.GetBusEffect(bus, i) is AudioEffectLowPassFilter) return;
        }

        AudioServer.AddBusEffect(bus, new AudioEffectLowPassFilter { CutoffHz = hz, Resonance = 0.5f, Db = AudioEffectFilter.FilterDB.Filter24Db });
    }

    private static void EnsureUnderwaterFilter()
    {
        // With a silent launch no filter is made, so Update stays a no-op.
        if (App.LaunchOptions.Silent) return;

        var masterBus = AudioServer.GetBusIndex(Interned.Name(Master));
        if (masterBus < 0) return;

        for (var i = 0; i < AudioServer.GetBusEffectCount(masterBus); i++)
        {
            // Any low-pass already on Master is taken as the underwater filter.
            if (AudioServer.GetBusEffect(masterBus, i) is AudioEffectLowPassFilter lp)
            {
                _underwaterFilter = lp;
                _filterEffectIndex = i;
                return;
            }
        }

        _underwaterFilter = new AudioEffectLowPassFilter
        {
            CutoffHz = OpenAirCutoffHz,
            Resonance = 0.5f,
            Db = AudioEffectFilter.FilterDB.Filter18Db,
        };
        _filterEffectIndex = AudioServer.GetBusEffectCount(masterBus);
        AudioServer.AddBusEffect(masterBus, _underwaterFilter);
        AudioServer.SetBusEffectEnabled(masterBus, _filterEffectIndex, false);
    }

    public static void SetUnderwaterMuffled(bool muffled)
    {
        _isMuffled = muffled;
    }

    public static void Update(float dt)
    {
        if (_underwaterFilter == null || App.LaunchOptions.Silent) return;

        var masterBus = AudioServer.GetBusIndex(Interned.Name(Master));
        if (masterBus < 0 || _filterEffectIndex < 0) return;

        var targetCutoff = _isMuffled ? MuffledCutoffHz : OpenAirCutoffHz;
        // Rates in Hz per second. Closing from 20 500 to 650 Hz takes about 0.57 s, and opening
        // takes about 0.79 s.
        var speed = _isMuffled ? 35_000f : 25_000f;
        _currentCutoff = Mathf.MoveToward(_currentCutoff, targetCutoff, speed * dt);
        _underwaterFilter.CutoffHz = _currentCutoff;

        // The filter stays on while opening until the cutoff is within 50 Hz of open air, then it
        // is bypassed.
        var shouldBeOn = _isMuffled || _currentCutoff < 20_450f;
        if (AudioServer.IsBusEffectEnabled(masterBus, _filterEffectIndex) != shouldBeOn)
        {
            AudioServer.SetBusEffectEnabled(masterBus, _filterEffectIndex, shouldBeOn);
        }
    }

    private static void Add(string name)
    {
        if (AudioServer.GetBusIndex(Interned.Name(name)) >= 0) return;
        // A new bus is appended after all existing ones.
        var index = AudioServer.BusCount;
        AudioServer.AddBus(index);
        AudioServer.SetBusName(index, name);
        AudioServer.SetBusSend(index, Master);
    }
}
