/*
 * Shows a stove's fire by building a hidden orange omni light, an ember quad and, if the loop
 * sample loads, a 3D audio player, then syncing them to StoveField's lit state for BuildingId.
 * ApplyLit is the one place that switches visibility, playback, per-frame processing and
 * FireWarmth membership. It is called once at ready and again from the field's Changed event.
 * _Process runs only while lit and animates the light's energy, range and position. On exit the
 * node unsubscribes and leaves FireWarmth if it was lit.
 */
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.World.Towns;

/// <summary>
/// A stove's fire: an ember glow at its front opening, a warm flickering light and a crackling loop, all
/// following the StoveField's lit state for this building.
/// </summary>
public sealed partial class StoveFire : Node3D
{
    /// <summary>id of the stove this fire answers to.</summary>
    public int BuildingId { get; init; }

    /// <summary>Resting position of the flickering light.</summary>
    private static readonly Vector3 LightBasePos = new(0f, 0.55f, 0.44f);

    private const float BaseEnergy = 3.4f;
    private const float BaseRange  = 9.5f;

    private OmniLight3D _light;
    private MeshInstance3D _emberWindow;
    private AudioStreamPlayer3D _audio;
    private bool _lit;
    private float _timeOffset;
    private float _flickerEnergy = 1f;

    public override void _Ready()
    {
        // Randi() % 10000 gives 0..9999, so the phase is 0 to 999.9 seconds and separate stoves
        // flicker out of step.
        _timeOffset = GD.Randi() % 10000 * 0.1f;

        // glow: a warm stove light, flickered in _Process
        _light = new OmniLight3D
        {
            Name = "StoveLight",
            Position = LightBasePos,
            LightColor = new Color(1.0f, 0.5f, 0.16f), LightEnergy = BaseEnergy, OmniRange = BaseRange,
            OmniAttenuation = 1.0f, ShadowEnabled = false, LightSpecular = 0.3f, Visible = false,
        };
        AddChild(_light);

        // The same phase offset goes to the ember material as well as the light flicker.
        var material = FireWind.CreateStoveFireMaterial(_timeOffset, 1.45f);
        _emberWindow = new MeshInstance3D
        {
            Name = "StoveEmbers", Position = new Vector3(0f, 0.5f, 0.342f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Mesh = new QuadMesh { Size = new Vector2(0.28f, 0.16f) }, MaterialOverride = material, Visible = false,
        };
        AddChild(_emberWindow);

        // sound: the crackling campfire loop
        var loop = SampleBank.Loop("res://Assets/Audio/Ambience/campfire_loop.ogg");
        // When the sample is missing, _audio stays null and ApplyLit skips all sound handling.
        if (loop != null)
        {
            _audio = new AudioStreamPlayer3D
            {
                Name = "StoveAudio", Stream = loop, VolumeDb = -1f, MaxDistance = 14f, UnitSize = 2f,
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance, Bus = "Ambient",
            };
            AddChild(_audio);
        }

        var field = StoveField.Current;
        // The node subscribes only if a field exists at ready time. Without one it starts dark and
        // never updates.
        if (field != null) { field.Changed += OnStoveChanged; ApplyLit(field.IsLit(BuildingId)); }
        else ApplyLit(false);
    }

    public override void _ExitTree()
    {
        var field = StoveField.Current;
        if (field != null) field.Changed -= OnStoveChanged;
        // Leave is called only when lit, so it pairs with the Join that ApplyLit made.
        if (_lit) { FireWarmth.Leave(this); _lit = false; }
    }

    public override void _Process(double delta)
    {
        if (!_lit || _light == null) return;

        // Flicker: slow swells plus quicker jitter, smoothed toward a clamped target.
        var twin = Time.GetTicksMsec() * 0.001f + _timeOffset;
        var lazy = Mathf.Sin(twin * 2.3f) * 0.32f + Mathf.Cos(twin * 4.7f) * 0.20f;
        var quick = Mathf.Sin(twin * 14.5f + Mathf.Sin(twin * 6.3f) * 1.8f) * 0.14f
                     + Mathf.Sin(twin * 23.1f) * 0.08f;
        // lazy spans ±0.52 and quick ±0.22, so the sum times 0.22 is about ±0.163. The target
        // therefore stays near 0.70..1.02, inside the clamp.
        var target = Mathf.Clamp(0.86f + (lazy + quick) * 0.22f, 0.62f, 1.18f);
        // At 60 fps the weight is 0.2, so energy moves a fifth of the way to the target each
        // frame.
        _flickerEnergy = Mathf.Lerp(_flickerEnergy, target, (float)delta * 12f);

        _light.LightEnergy = BaseEnergy * _flickerEnergy;
        // The range scales with the flicker. At energy 1 the factor is 1.02, giving about 9.69.
        _light.OmniRange = BaseRange * (0.93f + _flickerEnergy * 0.09f);
        // The light drifts at most 2.5 cm sideways, 1.8 cm vertically and 1.5 cm in depth around
        // its rest position.
        _light.Position = LightBasePos + new Vector3(Mathf.Sin(twin * 6.1f) * 0.025f,
                                                     Mathf.Sin(twin * 8.3f) * 0.018f,
                                                     Mathf.Cos(twin * 5.2f) * 0.015f);
    }

    private void OnStoveChanged(int buildingId)
    {
        // Changed fires for every building, so other ids are ignored.
        if (buildingId != BuildingId) return;
        var field = StoveField.Current;
        if (field != null) ApplyLit(field.IsLit(BuildingId));
    }

    /// <summary>Light + sound + the stove's warmth emitter follow one lit bit.</summary>
    private void ApplyLit(bool lit)
    {
        SetProcess(lit);
        // SetProcess runs before this check so processing matches even on a no-op. At startup _lit
        // is false and the light is hidden, so ApplyLit(false) returns here without calling
        // FireWarmth.Leave.
        if (lit == _lit && _light != null && _light.Visible == lit) return;
        _lit = lit;
        if (_light != null) _light.Visible = lit;
        if (_emberWindow != null) _emberWindow.Visible = lit;
        if (_audio != null)
        {
            if (lit && !_audio.Playing) _audio.Play();
            else if (!lit && _audio.Playing) _audio.Stop();
        }
        if (lit) FireWarmth.Join(this); else FireWarmth.Leave(this);
    }
}
