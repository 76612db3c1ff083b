using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Actor;

/// <summary>
/// Health / stamina / sanity for a player. Stamina drains while running or jumping and regenerates when
/// the player stops exerting; running halts once it's drained and resumes once it's partially recovered.
/// Hitting zero on health or sanity emits a depletion signal that downstream systems (death, game over)
/// subscribe to.
///
/// Godot model: <c>VitalsChanged</c>, <c>HealthDepleted</c> and <c>SanityDepleted</c> are real Godot
/// <c>[Signal]</c>s — UI and death handling connect to them instead of scanning the scene tree, and
/// drains/regen are exported tuning. The simulation lives here because it's shared gameplay state
/// (the same gauges feed the HUD, the sprint gate and the death check).
/// </summary>
[GlobalClass]
public partial class PlayerVitals : Node
{
    public const string NodeName = "Vitals";

    // ---- Exposed tuning (inspector, Vitals) -------------------------------

    [ExportGroup("Health")]
    [Export] public float MaxHealth { get; set; } = 100.0f;
    [Export] public float CurrentHealth { get; set; } = 100.0f;

    [ExportGroup("Stamina")]
    [Export] public float MaxStamina { get; set; } = 100.0f;
    [Export] public float CurrentStamina { get; set; } = 100.0f;

    [Export] public float SprintStaminaDrain { get; set; } = 18.0f;
    [Export] public float JogStaminaDrain { get; set; } = 1.0f;
    [Export] public float JumpStaminaCost { get; set; } = 12.0f;
    [Export] public float SwimStaminaDrain { get; set; } = 8.0f;
    [Export] public float StaminaRegenRate { get; set; } = 25.0f;
    [Export] public float WalkStaminaRegenRatio { get; set; } = 0.5f;
    [Export] public float StaminaRegenDelay { get; set; } = 0.65f;

    // Gates - hard levels, plus the recovery thresholds that lift the lockout.
    public const float RunEnergyThresholdRatio = 0.10f;
    public const float JogEnergyThresholdRatio = 0.02f;
    public const float SprintRecoveryRatio = 0.15f;
    public const float JogRecoveryRatio = 0.05f;

    [ExportGroup("Sanity")]
    [Export] public float MaxSanity { get; set; } = 100.0f;
    [Export] public float CurrentSanity { get; set; } = 100.0f;
    [Export] public float MidnightSanityDrain { get; set; } = 0.55f;
    [Export] public float NightSanityDrain { get; set; } = 0.25f;
    [Export] public float DaySanityRegen { get; set; } = 0.4f;
    [Export] public float PanicMobRadius { get; set; } = 14f;
    [Export] public float PanicMobDrain { get; set; } = 1.4f;

    // Only Survival models these — every other difficulty runs them dormant (full and frozen, never
    // hurting you). Food and drink still do something there: their need points turn into health,
    // stamina or sanity instead (see Apply).
    public static bool NeedsModelled => DifficultyRules.ModelsNeeds;

    // Hunger / thirst run from 100 down to 0, draining over the in-game day. At empty you take a
    // seeping damage (below), which pushes you to eat and drink and gives every food and drink a real job.
    [ExportGroup("Needs (Survival difficulty only)")]
    [Export] public float MaxHunger { get; set; } = 100.0f;
    [Export] public float CurrentHunger { get; set; } = 100.0f;
    [Export] public float MaxThirst { get; set; } = 100.0f;
    [Export] public float CurrentThirst { get; set; } = 100.0f;
    [Export] public float HungerDrain { get; set; } = 0.035f;
    [Export] public float ThirstDrain { get; set; } = 0.055f;
    [Export] public float HungerSprintFactor { get; set; } = 1.6f;
    [Export] public float ThirstSprintFactor { get; set; } = 2.5f;
    [Export] public float StarvingDamage { get; set; } = 0.6f;
    [Export] public float ParchedDamage { get; set; } = 0.9f;

    // ---- Condition: bleeding and pain ----------------------------------
    // Bleeding drains you steadily (on top of the hunger/thirst damage); pain doesn't, but it slows
    // you. Both tick down on their own — painkillers and natural clotting.
    [Export] public float CurrentBleeding { get; set; }
    [Export] public float BleedDamagePerPoint { get; set; } = 0.015f;
    [Export] public float BleedDecay { get; set; } = 2.0f;
    [Export] public float CurrentPain { get; set; }

    // How wet you are, 0–100. The weather soaks you and warmth dries you. It never hurts you;
    // it's a discomfort, and (see WetnessModel) the thing that turns a bright day freezing.
    [Export] public float CurrentWetness { get; set; }

    [Export] public float PainDecay { get; set; } = 0.8f;
    [Export] public float PainFromDamage { get; set; } = 0.6f;        // pain per point of hit damage
    [Export] public float BleedFromDamage { get; set; } = 0.35f;      // bleeding per point of hit damage
    [Export] public float PainSlowFloor { get; set; } = 0.65f;        // movement multiplier at peak pain

    public bool IsStarving => NeedsModelled && CurrentHunger <= 0f;
    public bool IsParched => NeedsModelled && CurrentThirst <= 0f;
    public bool IsBleeding => NeedsModelled && CurrentBleeding > 0.5f;
    /// <summary>
    /// All four flags stay false outside Survival, whatever the stored values.
    /// </summary>
    public bool IsInPain => NeedsModelled && CurrentPain > 5f;

    /// <summary>Soaked — full wetness. Held with hysteresis, so it doesn't flicker at the edge.</summary>
    public bool IsSoaked { get; private set; }

    /// <summary>Wetness as a 0–1 fraction, for the slow and the tint.</summary>
    public float WetnessFraction => CurrentWetness / 100f;

    /// <summary>True while you're under cover (a roof over your head). Refreshed on a short interval in
    /// the physics pass — it's a ray cast, too costly to run every frame.</summary>
    public bool IsSheltered { get; private set; }

    /// <summary>Freezing — cold enough to dull the stamina. Held with hysteresis.</summary>
    public bool IsFreezing { get; private set; }

    /// <summary>The temperature you actually feel, Celsius — the weather, lifted by a fire and chilled
    /// by wetness.</summary>
    public float EffectiveTemperatureC { get; private set; } = 15f;

    /// <summary>Movement multiplier from pain — 1 when free of it, down to <see cref="PainSlowFloor"/>
    /// at peak pain.</summary>
    public float PainSpeedFactor
        => NeedsModelled && CurrentPain > 0f
            ? Mathf.Lerp(1f, PainSlowFloor, Mathf.Clamp(CurrentPain / 100f, 0f, 1f))
            : 1f;

    /// <summary>
    /// Both the gate flag and the live level must allow it, so a hard drop below 10% stops running
    /// even before the flag updates.
    /// </summary>
    public bool CanRun =>
        !_sprintExhausted &&
        CurrentStamina >= MaxStamina * RunEnergyThresholdRatio;
    public bool CanSprint => CanRun;   // back-compat alias
    public bool IsDead => CurrentHealth <= 0.0f;
    public bool CanJog =>
        !_jogExhausted && CurrentStamina > MaxStamina * JogEnergyThresholdRatio;

    // ---- Node wiring ------------------------------------------------------

    private PlayerController _body;
    private PlayerInventory _bag;           // hit reduction, read lazily off the owner
    private float _timeSinceExertion;   // resets on any pulse of stamina use
    private bool _sprintExhausted;   // true while stamina < sprint-start threshold
    private bool _jogExhausted;

    // ---- Replicated state, and hit reaction --------------------------------
    // Each copy of a player is driven by the machine that owns it, so its vitals are sent from there:
    // the owner submits them to the host, which checks the sender and relays them to everyone else.
    private float _lastEmittedHealth = -1f;
    private float _lastEmittedStamina = -1f;
    private float _lastEmittedSanity = -1f;

    /// <summary>
    /// Starting at -1 guarantees the first replication check sends.
    /// </summary>
    private float _sentHealth = -1f, _sentStamina = -1f, _sentSanity = -1f;
    private float _sinceSent;
    private const float SendInterval = 0.25f;   // quarter-second ticks under the rate limit
    private const float HeartbeatSeconds = 2f;  // bar state re-announced slowly, so a peer that
                                                // joins mid-run picks it up

    // ---- Mob dread ----------------------------------------------------------
    // Standing near mobs is bad for your nerves.
    private float _dreadTimer;
    /// <summary>
    /// This is a multiplier on PanicMobDrain, zero when no mobs are in range.
    /// </summary>
    private float _dread;                // refreshed a few times a second

    // ---- Cover and weather ------------------------------------------------------
    // A ray straight up against the world, to see whether a roof stands over the player. Refreshed on a
    // short interval rather than every frame — it's the one costly thing this does.
    private float _shelterTimer;

    // ---- Heat of fires nearby ---------------------------------------------------
    // The fires within reach of the player, re-read on a beat with the shelter.
    private FireWarmth.Reading _fires;

    // ---- Hit marker ------------------------------------------------------------
    /// <summary>Where the hit that killed you actually landed — for the death split. A damage with no
    /// recorded hit resets it to the body's own position.</summary>
    public Vector3 LastHitPoint { get; private set; }
    /// <summary>The velocity the blow came in with — the corpse is launched along it.</summary>
    public Vector3 LastHitVelocity { get; private set; }

    /// <summary>Pair the next <see cref="TakeDamage"/> with where the blow landed. A mob does this just
    /// before reducing — it knows the strike point.</summary>
    public void RecordHit(Vector3 point, Vector3 velocity)
    {
        LastHitPoint = point;
        LastHitVelocity = velocity;
        _hitRecorded = true;
    }
    private bool _hitRecorded;

    // ---- Condition helpers ------------------------------------------------

    public override void _Ready()
    {
        _body = GetParent() as PlayerController;
        // Inspector or scene values may sit outside the range, so they are clamped before the
        // first emit.
        CurrentHealth = Mathf.Clamp(CurrentHealth, 0.0f, MaxHealth);
        CurrentStamina = Mathf.Clamp(CurrentStamina, 0.0f, MaxStamina);
        CurrentSanity = Mathf.Clamp(CurrentSanity, 0.0f, MaxSanity);
        UpdateExhaustionFlags();
        NotifyChange();
    }

    public override void _PhysicsProcess(double delta)
    {
        // A copy of a player this machine doesn't drive has its vitals set over the network,
        // not simulated here.
        if (IsInsideTree() && Multiplayer.HasMultiplayerPeer() && !IsMultiplayerAuthority()) return;

        float dt = (float)delta;
        // Replication runs before this tick's simulation, so it sends the values left by the
        // previous tick and by any damage or items applied in between.
        PushReplication(dt);

        bool drained = false;

        if (_body != null && _body.Medium != PlayerController.MovementMedium.Fly)
        {
            // Horizontal speed only, squared: 0.01 means about 0.1 m/s, so falling or standing on
            // a moving edge doesn't count as running.
            bool moving = _body.Velocity.X * _body.Velocity.X + _body.Velocity.Z * _body.Velocity.Z > 0.01f;
            bool running = _body.IsSprinting && moving;
            bool jogging = _body.IsJogging && moving;

            if (running)
            {
                // Sprint and jog are exclusive, so a sprint never also pays the jog drain. Jumping
                // and swimming stack on top of either.
                ConsumeStamina(SprintStaminaDrain * dt);
                drained = true;
            }
            else if (jogging)
            {
                ConsumeStamina(JogStaminaDrain * dt);
                drained = true;
            }

            if (_body.JumpedThisFrame)
            {
                ConsumeStamina(JumpStaminaCost);
                drained = true;
            }

            // Unlike the run check, this uses the full 3D velocity, so treading water straight up
            // or down still drains.
            if (_body.Medium == PlayerController.MovementMedium.Water && _body.Velocity.LengthSquared() > 0.01f)
            {
                ConsumeStamina(SwimStaminaDrain * dt);
                drained = true;
            }
        }

        if (drained)
        {
            // Any drain this tick restarts the regen delay, so stamina only climbs after
            // StaminaRegenDelay seconds with no exertion.
            _timeSinceExertion = 0.0f;
        }
        else
        {
            _timeSinceExertion += dt;
            if (_timeSinceExertion >= StaminaRegenDelay && CurrentStamina < MaxStamina)
            {
                // Regenerate slower while walking; faster while standing still. Spectators (or a body
                // with no velocity) should still climb back to full quickly.
                float speed = _body != null
                    ? _body.Velocity.X * _body.Velocity.X + _body.Velocity.Z * _body.Velocity.Z
                    : 0.0f;
                float movingRegenFactor = _body != null
                    && (_body.IsWalking || (speed > 0.01f && !_body.IsSprinting && !_body.IsJogging))
                    ? WalkStaminaRegenRatio
                    : 1.0f;
                // With the defaults, standing still regains 25 per second and walking 12.5. From
                // empty that is 4 s to full, plus the 0.65 s delay.
                CurrentStamina = Mathf.Min(MaxStamina, CurrentStamina + StaminaRegenRate * movingRegenFactor * dt);
            }
        }

        // Re-run after regen so the gates lift in the same tick stamina crosses a recovery
        // threshold.
        UpdateExhaustionFlags();
        SimulateSanity(dt);
        SimulateMobDread(dt);
        SimulateWetness(dt);
        SimulateNeeds(dt);

        // Catch any drift we missed (regen, hunger drain, etc.)
        if (
            Mathf.Abs(CurrentHealth - _lastEmittedHealth) > 0.01f ||
            Mathf.Abs(CurrentStamina - _lastEmittedStamina) > 0.01f ||
            Mathf.Abs(CurrentSanity - _lastEmittedSanity) > 0.01f
        )
        {
            NotifyChange();
        }
    }

    // ---- Hunger, thirst, bleeding, pain ------------------------------------

    private void SimulateNeeds(float dt)
    {
        // On other difficulties the needs, bleeding and pain stay frozen where they are.
        if (!NeedsModelled) return;
        bool sprinting = _body?.IsSprinting ?? false;
        // With the defaults, full hunger empties in about 2860 s and thirst in about 1820 s.
        // Sprinting multiplies these rates by 1.6 and 2.5.
        CurrentHunger = Mathf.Max(0f, CurrentHunger - HungerDrain * (sprinting ? HungerSprintFactor : 1f) * dt);
        CurrentThirst = Mathf.Max(0f, CurrentThirst - ThirstDrain * (sprinting ? ThirstSprintFactor : 1f) * dt);

        if (CurrentBleeding > 0f)
        {
            // Bleed damage scales with its level: 40 bleeding costs 0.6 health per second, while
            // decaying by 2 per second.
            TakeDamage(CurrentBleeding * BleedDamagePerPoint * dt);
            CurrentBleeding = Mathf.Max(0f, CurrentBleeding - BleedDecay * dt);
        }
        if (CurrentPain > 0f)
            CurrentPain = Mathf.Max(0f, CurrentPain - PainDecay * dt);

        // Empty hunger / thirst seeps health — the lever behind every craving. Slow enough that you
        // can still make it to food when it finally matters; fast enough that ignoring both for an
        // evening is a bad idea.
        if (CurrentHunger <= 0f) TakeDamage(StarvingDamage * dt);
        // Starving and parched stack, costing 1.5 health per second when both are empty.
        if (CurrentThirst <= 0f) TakeDamage(ParchedDamage * dt);
    }

    // ---- Sanity follows the time of day. ------------------------------------
    // The TimeManager owns the phase; we sample it each physics tick. Dawn through afternoon recover,
    // dusk and night drain, midnight drains hardest.
    private void SimulateSanity(float dt)
    {
        var time = TimeManager.Instance;
        if (time == null) return;

        switch (time.CurrentPhase)
        {
            case TimePhase.Midnight:
                AdjustSanity(-MidnightSanityDrain * dt);
                break;
            case TimePhase.Dusk:
            case TimePhase.Night:
                AdjustSanity(-NightSanityDrain * dt);
                break;
            case TimePhase.Dawn:
            case TimePhase.Morning:
            case TimePhase.Afternoon:
                AdjustSanity(+DaySanityRegen * dt);
                break;
            default:
                break;
        }
    }

    // Being near mobs costs sanity — found a few times a second, then drained continuously so it
    // stays smooth between refreshes.
    private void SimulateMobDread(float dt)
    {
        if (_body == null) return;
        _dreadTimer -= dt;
        if (_dreadTimer <= 0f)
        {
            _dreadTimer = SendInterval;
            // Dread is resampled every SendInterval, a quarter second, and holds its value in
            // between.
            _dread = Zalteno.Core.World.Life.Dread.Around(_body, PanicMobRadius);
        }
        if (_dread > 0f)
            AdjustSanity(-PanicMobDrain * _dread * dt);
    }

    // Weather and cover act on how wet you are, by pure functions (WetnessModel). Cheap to run: the
    // weather comes straight off the manager, and only the up-to-the-roof ray waits out the slower
    // shelter beat.
    private void SimulateWetness(float dt)
    {
        // In flight the wetness, shelter, fires and temperature are not updated and keep their
        // last values.
        if (_body == null || _body.Medium == PlayerController.MovementMedium.Fly) return;   // the observer isn't in the weather

        UpdateShelter(dt);

        var weather = WeatherManager.Instance;
        var sample = weather?.AtPlayer ?? WeatherSample.Default;
        // Under cover the rain and snow don't reach you.
        float indoors = IsSheltered ? 0f : 1f;
        var exposure = new WetnessModel.Exposure(
            Submerged: _body.Medium == PlayerController.MovementMedium.Water,
            Wading: _body.IsWading,
            Rain: (weather?.PlayerRainIntensity ?? 0f) * indoors,
            Snow: (weather?.PlayerSnowIntensity ?? 0f) * indoors,
            TemperatureC: sample.TemperatureC,
            WindMps: weather?.PlayerWindEffectiveSpeed ?? sample.WindSpeed,
            Humidity: sample.Humidity,
            FireWarmth: _fires.Warmth);

        CurrentWetness = WetnessModel.Step(CurrentWetness, exposure, dt);
        // The previous soaked state is passed in so the threshold holds with hysteresis.
        IsSoaked = WetnessModel.Soaked(CurrentWetness, IsSoaked);

        // How cold you feel, fires in and wetness too — what the chill and the freezing both read.
        EffectiveTemperatureC = Zalteno.Core.Client.ScreenFx.ScreenFxModel.EffectiveTemperature(
            sample.FeelsLikeC, WetnessFraction, _fires.Warmth, _fires.HoldingFire);
        // Freezing reads the temperature after fire and wetness, not the raw weather.
        IsFreezing = Zalteno.Core.Client.ScreenFx.ScreenFxModel.Freezing(EffectiveTemperatureC, IsFreezing);
    }

    private void UpdateShelter(float dt)
    {
        _shelterTimer -= dt;
        if (_shelterTimer > 0f || _body == null) return;
        // Fires are re-read every 0.2 s even when no physics space is available, and shelter then
        // keeps its last value.
        _shelterTimer = 0.2f;

        // The fires around you — what you're close to, not whether you're aimed at it.
        _fires = FireWarmth.Around(_body);

        var space = _body.GetWorld3D()?.DirectSpaceState;
        if (space == null) return;

        // A ray straight up against the world. A hit is cover — a porch, a shed, a homestead roof;
        // open ground goes all the way.
        var origin = _body.GlobalPosition + Vector3.Up * 1.7f;
        var query = PhysicsRayQueryParameters3D.Create(origin, origin + Vector3.Up * 25f);
        query.CollisionMask = 65u;
        IsSheltered = space.IntersectRay(query).Count > 0;
    }

    /// <summary>
    /// Equipped items reduce incoming damage before it reaches health. A few points seem small,
    /// but they let the safe stop being a bank and become part of the run's survival economy.
    /// Damage-over-time needs can stay raw: hunger and thirst are physical needs, not blows to plate.
    /// </summary>
    public float ArmourFactor
    {
        get
        {
            // The inventory is looked up once and then cached. A missing body or inventory counts
            // as no armour.
            _bag ??= _body?.GetNodeOrNull<PlayerInventory>("Inventory");
            float armour = _bag?.ArmourTotal ?? 0f;
            // Diminishing returns: 25 armour halves damage (25/50), 75 armour leaves a quarter
            // (25/100). It never reaches zero.
            return armour > 0f ? 25f / (25f + armour) : 1f;
        }
    }

    /// <summary>A body blow — <see cref="ArmourFactor"/> of it, plus the pain and blood a real wound brings.
    /// Anything that *hurts* the player (a strike, fire) comes this way, never the flat TakeDamage, or a new
    /// injury would cost health while changing nothing you can feel. It still kills the same way.</summary>
    public void TakeHit(float amount)
    {
        // No pain or bleeding is added to a dead body or by a non-positive hit.
        if (amount <= 0.0f || CurrentHealth <= 0.0f) return;
        // Pain and bleeding scale with the damage after armour. A 20-point hit with no armour adds
        // 12 pain and 7 bleeding.
        float dealt = amount * ArmourFactor;
        if (NeedsModelled)
        {
            CurrentPain  = Mathf.Min(100f, CurrentPain  + dealt * PainFromDamage);
            CurrentBleeding = Mathf.Min(100f, CurrentBleeding + dealt * BleedFromDamage);
        }
        TakeDamage(dealt);
    }

    /// <summary>An inventory item's own consequences. Vital changes still pass through the player's
    /// normal pain/death rules (there is no separate scripted heal path).</summary>
    public void Apply(IReadOnlyList<ItemEffect> effects)
    {
        foreach (var effect in effects)
        {
            float amount = effect.Amount;
            switch (effect.Stat)
            {
                case VitalStat.Health:
                    if (amount >= 0f) Heal(amount);
                    else TakeDamage(-amount);
                    break;
                case VitalStat.Stamina:
                    if (amount >= 0f) RestoreStamina(amount);
                    else ConsumeStamina(-amount);
                    break;
                case VitalStat.Sanity:
                    AdjustSanity(amount);
                    break;
                case VitalStat.Hunger:
                    // On other difficulties the need points convert into visible vitals instead.
                    // These ratios must match Resolve.
                    if (NeedsModelled) CurrentHunger = Mathf.Clamp(CurrentHunger + amount, 0f, MaxHunger);
                    else
                    {
                        Heal(amount * 0.3f);
                        RestoreStamina(amount * 0.65f);
                    }
                    break;
                case VitalStat.Thirst:
                    if (NeedsModelled) CurrentThirst = Mathf.Clamp(CurrentThirst + amount, 0f, MaxThirst);
                    else RestoreStamina(amount * 0.75f);
                    break;
                case VitalStat.Bleeding:
                    if (NeedsModelled) CurrentBleeding = Mathf.Clamp(CurrentBleeding + amount, 0f, 100f);
                    else Heal(-amount * 0.25f);
                    break;
                case VitalStat.Pain:
                    if (NeedsModelled) CurrentPain = Mathf.Clamp(CurrentPain + amount, 0f, 100f);
                    else AdjustSanity(-amount * 0.5f);
                    break;
                default:
                    break;
            }
        }

        // A single notify covers stamina and sanity changes that don't emit one themselves.
        NotifyChange();
    }

    /// <summary>Labels for the HUD. Non-modelled need offsets reuse the same visible vitals.</summary>
    public static List<(string Label, float Amount)> Resolve(IReadOnlyList<ItemEffect> effects)
    {
        var abstracted = new List<(string Label, float Amount)>();
        foreach (var effect in effects)
        {
            float amount = effect.Amount;
            // Mirrors Apply's conversions so the HUD labels show what the item will actually do.
            // Change both together.
            if (!NeedsModelled && effect.Stat is VitalStat.Hunger or VitalStat.Thirst or VitalStat.Bleeding or VitalStat.Pain)
            {
                switch (effect.Stat)
                {
                    case VitalStat.Hunger:
                        abstracted.Add(("Health", amount * 0.3f));
                        abstracted.Add(("Stamina", amount * 0.65f));
                        break;
                    case VitalStat.Thirst:
                        abstracted.Add(("Stamina", amount * 0.75f));
                        break;
                    case VitalStat.Bleeding:
                        abstracted.Add(("Health", -amount * 0.25f));
                        break;
                    case VitalStat.Pain:
                        abstracted.Add(("Sanity", -amount * 0.5f));
                        break;
                    default:
                        break;
                }
                continue;
            }

            abstracted.Add((effect.Label, amount));
        }
        return abstracted;
    }

    public void TakeDamage(float amount)
    {
        // Damage to an already dead body is dropped, so HealthDepleted fires only once per death.
        if (amount <= 0.0f || CurrentHealth <= 0.0f) return;

        // No blow carried a point (a mob without a strike to hand over, or something that just hurts) —
        // so the hit reads as standing in it: it lands at the body, with no push.
        if (!_hitRecorded)
        {
            LastHitVelocity = Vector3.Zero;
            LastHitPoint = _body?.GlobalPosition ?? Vector3.Zero;
        }
        // The recorded hit pairs with exactly one damage call. Cleared here, a later damage
        // without a fresh RecordHit lands at the body.
        _hitRecorded = false;

        // Floor clamp — health bottoms out at exactly 0 so death is unambiguous.
        CurrentHealth = Mathf.Max(0.0f, CurrentHealth - amount);
        NotifyChange();
        if (CurrentHealth <= 0.0f)
        {
            // Carry the killing blow over now, before anything else reacts to the death.
            SendDeathHit();
        }

        // The body winces — a short yell, pitched by the size of the hit.
        if (_body != null)
        {
            // Pitch is 0 for a 10-point hit and rises 0.25 per point, capped at ±4: a 26-point hit
            // gives +4, a 2-point hit gives -2.
            Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.Hurt, _body.GlobalPosition + Vector3.Up * 1.5f,
                Mathf.Clamp((amount - 10f) * 0.25f, -4f, 4f));
            // Getting hit while swinging cancels the swing — keeps combat skill-based.
            if (_body.IsAttacking) _body.CancelAttack("damaged");
        }

        if (CurrentHealth <= 0.0f)
        {
            EmitSignal(SignalName.HealthDepleted);
        }
    }

    /// <summary>Add to current health, clamped to MaxHealth.</summary>
    public void Heal(float amount)
    {
        if (amount <= 0.0f) return;
        CurrentHealth = Mathf.Min(MaxHealth, CurrentHealth + amount);
        NotifyChange();
    }

    /// <summary>Subtract from current stamina, clamped to zero.</summary>
    public void ConsumeStamina(float amount)
    {
        if (amount <= 0.0f) return;
        CurrentStamina = Mathf.Max(0.0f, CurrentStamina - amount);
        // Stamina spent from any source, items included, also restarts the regen delay.
        _timeSinceExertion = 0.0f;
        UpdateExhaustionFlags();
    }

    /// <summary>Add to current stamina, clamped to MaxStamina.</summary>
    public void RestoreStamina(float amount)
    {
        if (amount <= 0.0f) return;
        CurrentStamina = Mathf.Min(MaxStamina, CurrentStamina + amount);
        UpdateExhaustionFlags();
    }

    /// <summary>Adjust current sanity by delta — positive recovers, negative drains.</summary>
    public void AdjustSanity(float delta)
    {
        float before = CurrentSanity;
        CurrentSanity = Mathf.Clamp(CurrentSanity + delta, 0.0f, MaxSanity);
        // The signal fires only on the drop to zero, not on every tick spent at zero.
        if (before > 0.0f && CurrentSanity <= 0.0f)
        {
            EmitSignal(SignalName.SanityDepleted);
        }
    }

    // ---- The bars, for a save. ---------------------------------------------

    public Godot.Collections.Dictionary Capture() => new()
    {
        ["health"] = CurrentHealth,
        ["stamina"] = CurrentStamina,
        ["sanity"] = CurrentSanity,
        ["hunger"] = CurrentHunger,
        ["thirst"] = CurrentThirst,
        ["bleeding"] = CurrentBleeding,
        ["pain"] = CurrentPain,
        ["wetness"] = CurrentWetness,
    };

    /// <summary>Take a saved set of bars back, clamped to their ceilings. A meter saved above
    /// its cap (a max that was built smaller since) lands at the cap, and a missing one keeps
    /// its current value.</summary>
    public void Restore(Godot.Collections.Dictionary meters)
    {
        CurrentHealth = Clamped(meters, "health", CurrentHealth, MaxHealth);
        CurrentStamina = Clamped(meters, "stamina", CurrentStamina, MaxStamina);
        CurrentSanity = Clamped(meters, "sanity", CurrentSanity, MaxSanity);
        CurrentHunger = Clamped(meters, "hunger", CurrentHunger, MaxHunger);
        CurrentThirst = Clamped(meters, "thirst", CurrentThirst, MaxThirst);
        CurrentBleeding = Clamped(meters, "bleeding", CurrentBleeding, 100f);
        CurrentPain = Clamped(meters, "pain", CurrentPain, 100f);
        CurrentWetness = Clamped(meters, "wetness", CurrentWetness, 100f);
        // Soaked is rebuilt from the wetness alone, with no prior state to hold.
        IsSoaked = WetnessModel.Soaked(CurrentWetness, false);

        // A save of the dead comes back on one sliver of its bar.
        if (CurrentHealth <= 0f) CurrentHealth = MaxHealth * RunEnergyThresholdRatio;

        UpdateExhaustionFlags();
        NotifyChange();
    }

    private static float Clamped(Godot.Collections.Dictionary meters, string key, float fallback, float max)
    {
        // Saved numbers come back as doubles and are narrowed here. Any key that is absent keeps
        // the fallback.
        return meters.TryGetValue(key, out var v) ? Mathf.Clamp((float)(double)v, 0f, max) : fallback;
    }

    /// <summary>Force vitals onto specific values — used by sleep to advance through a night.</summary>
    public void SetValues(float health, float stamina, float sanity)
    {
        CurrentHealth = Mathf.Clamp(health, 0.0f, MaxHealth);
        CurrentStamina = Mathf.Clamp(stamina, 0.0f, MaxStamina);
        CurrentSanity = Mathf.Clamp(sanity, 0.0f, MaxSanity);
        UpdateExhaustionFlags();
        NotifyChange();
    }

    /// <summary>Restore the player to a peak state — used by sleep and respawn.</summary>
    public void Revive(float healthFraction = 1.0f, float staminaFraction = 1.0f, float sanityFraction = 0.65f)
    {
        // Each fraction is floored at 0.1, so a revive never lands at or near zero. Hunger, thirst
        // and the conditions are fully reset.
        CurrentHealth = MaxHealth * Mathf.Clamp(healthFraction, RunEnergyThresholdRatio, 1.0f);
        CurrentStamina = MaxStamina * Mathf.Clamp(staminaFraction, RunEnergyThresholdRatio, 1.0f);
        CurrentSanity = MaxSanity * Mathf.Clamp(sanityFraction, RunEnergyThresholdRatio, 1.0f);
        CurrentHunger = MaxHunger;
        CurrentThirst = MaxThirst;
        CurrentBleeding = 0f;
        CurrentPain = 0f;
        CurrentWetness = 0f;
        IsSoaked = false;
        IsFreezing = false;
        // The gates are cleared directly rather than through UpdateExhaustionFlags, so a revive at
        // low stamina can still run at once.
        _sprintExhausted = false;
        _jogExhausted = false;
        NotifyChange();
    }

    // ---- Internal ---------------------------------------------------------

    /// <summary>Re-evaluates the hard gates: halt at the empty band, resume at the recovery threshold.</summary>
    private void UpdateExhaustionFlags()
    {
        // With a max of 100, jogging locks at 2 or less and unlocks at 5. Sprinting locks below 10
        // and unlocks at 15. The gap stops it toggling at the edge.
        if (CurrentStamina <= MaxStamina * JogEnergyThresholdRatio)
        {
            _jogExhausted = true;
        }
        else if (_jogExhausted && CurrentStamina >= MaxStamina * JogRecoveryRatio)
        {
            _jogExhausted = false;
        }

        if (CurrentStamina < MaxStamina * RunEnergyThresholdRatio)
        {
            _sprintExhausted = true;
            // While stamina is under the run level, the sprint lock is forced on and the recovery
            // check is skipped.
            return;
        }

        if (!_sprintExhausted) return;
        if (CurrentStamina >= MaxStamina * SprintRecoveryRatio) _sprintExhausted = false;
    }

    /// <summary>On a change (trigger), plus a slow heartbeat re-announce at the same value so a peer
    /// that joins mid-run reads the bars. Both below the rate limit.</summary>
    private void PushReplication(float dt)
    {
        var net = NetworkService.Instance;
        if (net == null || !net.IsOnline) return;
        _sinceSent += dt;
        // Health goes out at once: a hit that zeroes health also lurches the body, and those two usually
        // land in the same physics frame — holding it back costs the corpse its death hit, and a
        // remote the state it was blown into. Stamina and sanity wait for the send interval.
        bool crossed   = Mathf.Abs(CurrentHealth - _sentHealth) >= 0.5f
                      || CurrentHealth <= 0f != _sentHealth <= 0f;
        bool tick      = Mathf.Abs(CurrentStamina - _sentStamina) >= 1.0f
                      || Mathf.Abs(CurrentSanity  - _sentSanity)  >= 1.0f;
        // A send goes out for a health change, for a stamina or sanity step of at least 1 once the
        // interval has passed, or for the 2 s heartbeat even with nothing changed.
        if (!crossed && !(tick && _sinceSent >= SendInterval)
                     && _sinceSent < HeartbeatSeconds) return;
        _sentHealth = CurrentHealth; _sentStamina = CurrentStamina; _sentSanity = CurrentSanity;
        _sinceSent = 0f;
        // The host broadcasts directly. Any other owner sends to peer 1, the host, which checks
        // and relays in SubmitVitals.
        if (net.IsAuthority)
            Rpc(MethodName.ReceiveVitals, CurrentHealth, CurrentStamina, CurrentSanity);
        else
            RpcId(1, MethodName.SubmitVitals,
                  CurrentHealth, CurrentStamina, CurrentSanity);
    }

    /// <summary>A stat change that the machine which owns this body must receive.</summary>
    public void ServerRestore(Godot.Collections.Dictionary meters)
    {
        // The owner applies the meters directly. The host forwards them to the owner. Any other
        // machine does nothing.
        if (IsMultiplayerAuthority()) { Restore(meters); return; }
        var net = NetworkService.Instance;
        if (net != null && net.IsAuthority && net.IsOnline)
            RpcId(GetMultiplayerAuthority(), MethodName.RestoreOwned, meters);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RestoreOwned(Godot.Collections.Dictionary meters)
    {
        // Only the host (peer 1) may push meters, and they are applied only on the owner's copy,
        // where the simulation runs.
        if (IsMultiplayerAuthority() && Multiplayer.GetRemoteSenderId() == 1) Restore(meters);
    }

    /// <summary>Kill this player — applied on the owner's copy; the host forwards it there.</summary>
    public void Kill()
    {
        // Ten times the max overshoots any current health. TakeDamage skips armour, and the floor
        // clamp lands it at exactly 0.
        if (IsMultiplayerAuthority()) { TakeDamage(MaxHealth * 10f); return; }
        var net = NetworkService.Instance;
        if (net != null && net.IsAuthority && net.IsOnline)
            RpcId(GetMultiplayerAuthority(), MethodName.KillOwned);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void KillOwned()
    {
        // Same gate as RestoreOwned: a kill is accepted only from the host and only on the owner.
        if (IsMultiplayerAuthority() && Multiplayer.GetRemoteSenderId() == 1)
            TakeDamage(MaxHealth * 10f);
    }

    /// <summary>Carry the killing blow's point across, authority-first — the death split is a cosmetic
    /// line, decided where the blow *was* decided, and read everywhere else.</summary>
    private void SendDeathHit()
    {
        var net = NetworkService.Instance;
        if (net == null || !net.IsOnline) return;
        if (net.IsAuthority) Rpc(MethodName.ReceiveDeathHit, LastHitPoint, LastHitVelocity);
        else RpcId(1, MethodName.SubmitDeathHit, LastHitPoint, LastHitVelocity);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitDeathHit(Vector3 point, Vector3 velocity)
    {
        var net = NetworkService.Instance;
        // Only the owner of this body may submit its death hit, and only the host accepts one.
        if (net == null || !net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority())
            return;
        RecordHit(point, velocity.LimitLength(20f));
        Rpc(MethodName.ReceiveDeathHit, point, velocity);   // and the authority's own copies
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveDeathHit(Vector3 point, Vector3 velocity)
    {
        // Peer 1 is the host. The owner ignores relays of its own hit because it already recorded
        // it locally.
        if (!IsMultiplayerAuthority() && Multiplayer.GetRemoteSenderId() == 1)
            RecordHit(point, velocity.LimitLength(20f));
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitVitals(float health, float stamina, float sanity)
    {
        var net = Zalteno.Core.Net.NetworkService.Instance;
        // The sender must be this body's owner, so one peer can't set another player's bars.
        if (net == null || !net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority())
            return;
        ApplyReplicated(health, stamina, sanity);
        Rpc(MethodName.ReceiveVitals, health, stamina, sanity);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ReceiveVitals(float health, float stamina, float sanity)
    {
        // Only the host's relay is accepted, and never on the owner, whose own simulation stays
        // the source.
        if (IsMultiplayerAuthority() || Multiplayer.GetRemoteSenderId() != 1) return;
        ApplyReplicated(health, stamina, sanity);
    }

    /// <summary>Set the three bars to a received value, clamped and announced. Non-finite values
    /// keep the current bar.</summary>
    public void ApplyReplicated(float health, float stamina, float sanity)
    {
        float before = CurrentHealth;
        // The prior health is kept for the hurt sound and for the death edge below.
        CurrentHealth = Mathf.Clamp(float.IsFinite(health) ? health : before, 0f, MaxHealth);
        CurrentStamina = Mathf.Clamp(float.IsFinite(stamina) ? stamina : CurrentStamina, 0f, MaxStamina);
        CurrentSanity = Mathf.Clamp(float.IsFinite(sanity) ? sanity : CurrentSanity, 0f, MaxSanity);
        NotifyChange();
        // A real hit should read as one here too: a sting when the health drops a meaningful amount,
        // pitched by how much.
        if (CurrentHealth < before - 0.5f && _body != null)
            Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.Hurt, _body.GlobalPosition + Vector3.Up * 1.5f,
                                 Mathf.Clamp((before - CurrentHealth - 10f) * SendInterval, -4f, 4f));
        // A peer reading the updated bar has to announce the death itself — the damage never ran here.
        if (before > 0f && CurrentHealth <= 0f)
        {
            GD.Print($"[net] {GetParent()?.Name} died (replicated)");
            EmitSignal(SignalName.HealthDepleted);
        }
    }

    private void NotifyChange()
    {
        _lastEmittedHealth = CurrentHealth;
        _lastEmittedStamina = CurrentStamina;
        _lastEmittedSanity = CurrentSanity;
        EmitSignal(SignalName.VitalsChanged, CurrentHealth, MaxHealth, CurrentStamina, MaxStamina, CurrentSanity, MaxSanity);
    }

    // ---- Signals ----------------------------------------------------------

    /// <summary>Fires whenever any tracked value changes. UI subscribes via Godot signal connection.</summary>
    [Signal] public delegate void VitalsChangedEventHandler(float health, float maxHealth, float stamina, float maxStamina, float sanity, float maxSanity);

    /// <summary>Fires when current health reaches zero.</summary>
    [Signal] public delegate void HealthDepletedEventHandler();

    /// <summary>Fires when current sanity reaches zero.</summary>
    [Signal] public delegate void SanityDepletedEventHandler();
}
