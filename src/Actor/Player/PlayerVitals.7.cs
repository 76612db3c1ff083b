using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Actor.Player
{
    /// <summary>
    /// The player's survival condition — health, stamina, sanity. The other player
    /// systems *draw on* it (running spends stamina, a monster's attack deals health);
    /// none of them keeps score.
    /// </summary>
    [GlobalClass]
    public partial class PlayerVitals : Node
    {
        [Export]
        public float CurrentHealth
        {
            get => _currentHealth;
            // Setting the current value also resets the target, so an export or direct assignment
            // jumps the stat with no gradual fill pending. SimulateNeeds writes the backing fields
            // instead, so the targets survive a tick.
            set { _currentHealth = value; TargetHealth = value; }
        }

        public string? LastAttacker { get; private set; }

        /// <summary>What last damaged the player, categorised (beast, bullet, fire…).</summary>
        public Combat.DeathCause LastDamageCause { get; private set; }

        /// <summary>What finished the player off.</summary>
        public Combat.DeathCause CauseOfDeath { get; private set; }

        public const string NodeName = "Vitals";

        [Export]
        public float CurrentStamina
        {
            get => _currentStamina;
            set { _currentStamina = value; TargetStamina = value; }
        }

        [Export]
        public float CurrentSanity
        {
            get => _currentSanity;
            set { _currentSanity = value; TargetSanity = value; }
        }

        [Export]
        public float CurrentHunger
        {
            get => _currentHunger;
            set { _currentHunger = value; TargetHunger = value; }
        }

        [Export]
        public float CurrentThirst
        {
            get => _currentThirst;
            set { _currentThirst = value; TargetThirst = value; }
        }

        /// <summary>How many food/drink items may be consumed at once.</summary>
        public const int MaxConsumableStacks = 2;

        float _sinceHarmed;

        /// <summary>Number of food/drink items currently being consumed (0, 1, or 2).</summary>
        public int ActiveConsumableCount => _activeConsumables.Count;

        /// <summary>True when the body is at its consumable limit (2 = can't stack further).</summary>
        public bool IsAtConsumableCapacity => _activeConsumables.Count >= MaxConsumableStacks;

        /// <summary>The currently-active consumables (for HUD display). Read-only.</summary>
        public IReadOnlyList<ActiveConsumable> ActiveConsumables => _activeConsumables;

        /// <summary>Untreated wounds. While the bleeding and pain layers are modelled, they drain health
        /// over time and ease off on their own.</summary>
        [Export] public float CurrentBleeding { get; set; }

        /// <summary>Untreated damage. While modelled, it slows movement (see <see cref="PainSpeedFactor"/>)
        /// and eases off over time.</summary>
        [Export] public float CurrentPain { get; set; }

        /// <summary>True while the player sleeps.</summary>
        public bool IsAsleep => _body?.IsSleeping ?? false;
        /// <summary>Whether the need models are active at the current difficulty.</summary>
        public static bool NeedsModelled => Zalteno.Core.App.DifficultyRules.ModelsNeeds;
        /// <summary>Whether the bleeding and pain layers are active at the current difficulty — separate from
        /// <see cref="NeedsModelled"/>.</summary>
        public static bool BleedingAndPainModelled => Zalteno.Core.App.DifficultyRules.ModelsBleedingAndPain;

        public bool IsStarving => CurrentHunger <= 0f;   // floored at 0 by SimulateNeeds
        public bool IsParched => CurrentThirst <= 0f;

        /// <summary>Bleeding hard (a light, minor wound doesn't count). Off when the layer isn't on.</summary>
        public bool IsBleeding => BleedingAndPainModelled && CurrentBleeding > 0.5f;

        /// <summary>In real pain, past the mild floor. Off when the layer isn't on.</summary>
        public bool IsInPain => BleedingAndPainModelled && CurrentPain > 5f;

        [Export] public float CurrentWetness { get; set; }

        /// <summary>You're taking on more water than your clothing sheds; a soaked body barely takes fire.</summary>
        public bool IsSoaked { get; internal set; }  // also set by the controller

        public float WetnessFraction => CurrentWetness / 100f;

        /// <summary>Under cover — a roof overhead. Stops the rain soaking you.</summary>
        public bool IsSheltered { get; private set; }
        /// <summary>True when the player is at least half enclosed (<see cref="IndoorShare"/> ≥ 0.5).</summary>
        public bool IsIndoors { get; private set; }
        /// <summary>How enclosed you are, 0 (all open) → 1 (fully sealed). Blends the outside temperature
        /// between feels-like and plain air, and scales the cold-comfort floor a roof gives.</summary>
        public float IndoorShare { get; private set; }
        /// <summary>Synchronous setter for tests (and anything else that needs the enclosure read to
        /// be immediate).</summary>
        internal void ForceIndoorShare(float share)
        {
            // The share is clamped to 0..1, and the indoor flag is derived from it, so the two
            // always agree.
            IndoorShare = Mathf.Clamp(share, 0f, 1f);
            IsIndoors = IndoorShare >= 0.5f;
        }
        /// <summary>Feeling at or below freezing.</summary>
        public bool IsFreezing { get; private set; }

        [ExportGroup("Elements & Hazards")]
        [Export] public float CurrentBurn { get; set; }          // seconds left alight (>0 = burning)
        /// <summary>Extra warmth held from a fire, added to clothing warmth.</summary>
        [Export] public float StoredFireWarmth { get; set; }
        public const float MaxStoredFireWarmth = 12f;
        public const float StoredFireWarmthDecaySeconds = 90f;
        public bool IsBurning => CurrentBurn > 0f;
        public bool IsOverheating { get; internal set; }  // also set by the controller while inside hot geometry
        /// <summary>Comfortably warmed: not freezing, overheating or burning, clothing plus stored fire
        /// warmth of at least 2, a cool enough ambient and an effective temperature above -4 °C.</summary>
        public bool IsWarmed
        {
            get
            {
                if (IsFreezing || IsOverheating || IsBurning) return false;
                if (ClothingWarmth + StoredFireWarmth < 2f) return false;
                var wm = Zalteno.Core.World.Weather.WeatherManager.Instance;
                // Without a weather manager, 10 °C is assumed for the ambient check.
                return (_forcedAmbientFeelsLike ?? wm?.AtPlayer.FeelsLikeC ?? 10f) < VolcanicGroundHeatC
                    && EffectiveTemperatureC > -4f;
            }
        }
        public float BurnFraction => MaxBurnDuration > 0f ? Mathf.Clamp(CurrentBurn / MaxBurnDuration, 0f, 1f) : 0f;
        /// <summary>In water — swimming, wading or submerged past ankle depth. Otherwise overridden by a
        /// forced value (a headless test harness, or a body that isn't a <see cref="PlayerController"/>).</summary>
        public bool IsInWater
        {
            // Any of the body checks, the submerged state or the forced flag counts. The forced
            // value only adds water, it can't hide it.
            get => (_body != null && ((_body.Medium == PlayerController.MovementMedium.Water) || _body.IsWading
                    || _body.SubmersionDepth > JogRecoveryRatio)) || IsSubmerged || _forcedInWater;
            set => _forcedInWater = value;
        }
        bool _forcedInWater;

        /// <summary>0..1 — how heavily the rain is hitting the player: none when sheltered, otherwise the
        /// weather's rain intensity at the player. The test bed overrides.</summary>
        public float RainExposure
        {
            get => _forcedRainExposure ?? (IsSheltered ? 0f : (Zalteno.Core.World.Weather.WeatherManager.Instance?.PlayerRainIntensity ?? 0f));
            set => _forcedRainExposure = value;
        }
        float? _forcedRainExposure;
        /// <summary>°C of extra heat the ground you stand on adds — from a volcanic surface.</summary>
        public float GroundHeatC { get; private set; }
        float _groundHeatCheckIn;
        public const float VolcanicGroundHeatC = 14f;
        float _groundHeatTarget;
        void UpdateGroundHeat(float dt)
        {
            _groundHeatCheckIn -= dt;
            if (_groundHeatCheckIn <= 0f && _body != null)
            {
                // The biome lookup runs once per second, not per frame. Between checks the heat
                // only eases toward the last target.
                _groundHeatCheckIn = 1f;
                var p = _body.GlobalPosition;
                bool volcanic = Zalteno.Core.World.WorldRuntime.Current?.Field?.SurfaceBiome(p.X, p.Z)
                    == Zalteno.Core.World.Gen.BiomeTable.Biome.Volcanic;
                // Flying over volcanic ground gets no heat from it.
                _groundHeatTarget = (volcanic && _body.Medium != PlayerController.MovementMedium.Fly) ? VolcanicGroundHeatC : 0f;
            }
            // Ground heat eases at 2 °C per second, so stepping onto volcanic ground takes 7
            // seconds to reach the full 14 °C.
            GroundHeatC = Mathf.MoveToward(GroundHeatC, _groundHeatTarget, 2.0f * dt);
        }
        float? _forcedAmbientFeelsLike;
        /// <summary>An absolute °C force that replaces the world&apos;s ambient &quot;feels-like&quot; in the comfort sim — for the sim test rig. Not set in play.</summary>
        public float? ForcedAmbientFeelsLike { get => _forcedAmbientFeelsLike; set => _forcedAmbientFeelsLike = value; }

        public void Ignite(float duration = 6f)
        {
            if (IsInWater) return;                       // water puts it out
            // A resistance factor of 0 makes the duration 0, and the early return below leaves the
            // player unlit.
            duration *= FireResistanceFactor;            // resistance → burns shorter
            // A soaked body burns only briefly, a damp one shorter.
            if (IsSoaked) duration *= 0.4f;
            else if (CurrentWetness > 15f) duration *= Mathf.Lerp(1f, 0.5f, CurrentWetness / 40f);
            if (duration <= 0f) return;                  // fully resistant — a light brush does nothing
            bool was = IsBurning;
            // Igniting again never shortens an existing burn, only extends it, and the result is
            // capped at MaxBurnDuration.
            CurrentBurn = Mathf.Clamp(Mathf.Max(CurrentBurn, duration), 0f, MaxBurnDuration);
            // BurnStarted fires only on the transition from not burning, not on every re-ignite.
            if (!was && IsBurning) EmitSignal(SignalName.BurnStarted);
        }
        public void ExtinguishBurn()
        {
            // Already out: returns without emitting, so BurnExtinguished never fires twice.
            if (CurrentBurn <= 0f) return;
            CurrentBurn = 0f;
            EmitSignal(SignalName.BurnExtinguished);
        }

        /// <summary>Pain (0..1 of its 100 scale) drags movement speed down between 1.0 and
        /// <see cref="PainSlowFloor"/>; the controller's ground-move speed multiplies by it.
        /// 1.0 with the layer off.</summary>
        public float PainSpeedFactor =>
            BleedingAndPainModelled && CurrentPain > 0f
                ? Mathf.Lerp(1f, PainSlowFloor, Mathf.Clamp(CurrentPain / 100f, 0f, 1f))
                : 1f;

        /// <summary>Whether the player's head is underwater — reported by the controller.
        /// Also forceable by a test (since a headless bed has no body to sample).</summary>
        public bool IsSubmerged { get => _body?.IsSubmerged == true || _forcedSubmerged; set => _forcedSubmerged = value; }
        bool _forcedSubmerged;

        /// <summary>Head underwater with no air left — the drowning threshold, as its own predicate.</summary>
        public bool IsDrowning => IsSubmerged && CurrentAir <= 0f;

        public float AirFraction => MaxAir > 0f ? Mathf.Clamp(CurrentAir / MaxAir, 0f, 1f) : 1f;

        /// <summary>The sprint floor (fraction of max stamina): below this you can't start sprinting.</summary>
        public const float RunEnergyThresholdRatio = 0.10f;
        /// <summary>The jog floor (fraction of max stamina) — jog outlasts sprint, so it has a lower floor.</summary>
        public const float JogEnergyThresholdRatio = 0.02f;
        /// <summary>A sprint-exhausted player must climb back to this fraction of max stamina before
        /// sprinting again — the exhaustion latch.</summary>
        public const float SprintRecoveryRatio = 0.15f;

        /// <summary>The jog exhaustion latch resumes at this lower fraction of max stamina.</summary>
        public const float JogRecoveryRatio = 0.05f;

        PlayerController _body;
        Zalteno.Core.Items.PlayerInventory _bag;
        float _timeSinceExertion;
        bool _sprintExhausted;
        bool _jogExhausted;
        bool _hitRecorded;
        float _sinceSent;
        const float SendInterval = 0.25f;
        const float HeartbeatSeconds = 2f;
        float _dreadTimer;
        float _dread;
        bool _hasMobsNearby;
        float _calmTimer;
        float _calm;
        float _shelterTimer;
        Zalteno.Core.World.FireWarmth.Reading _fires;
        public const float CabinHeatedC = 21f;

        public bool CanRun => !_sprintExhausted && CurrentStamina >= MaxStamina * RunEnergyThresholdRatio;   // true while exhaustion latch is off
        public bool CanSprint => CanRun;                                                                     // always equal
        /// <summary>True once health has reached zero.</summary>
        public bool IsDead => CurrentHealth <= 0f;

        /// <summary>True while the exhaustion latch is off and stamina is above the jog floor (<see cref="JogEnergyThresholdRatio"/> of max).</summary>
        public bool CanJog => !_jogExhausted && CurrentStamina > MaxStamina * JogEnergyThresholdRatio;

        public override void _Ready()
        {
            _body = GetParent() as PlayerController;
            // Exported values may be out of range. Clamping through the properties also resets
            // each target to the clamped value.
            CurrentHealth = Mathf.Clamp(CurrentHealth, 0f, MaxHealth);
            CurrentStamina = Mathf.Clamp(CurrentStamina, 0f, MaxStamina);
            CurrentSanity = Mathf.Clamp(CurrentSanity, 0f, MaxSanity);
            CurrentAir = Mathf.Clamp(CurrentAir, 0f, MaxAir);
            CurrentComfort = Mathf.Clamp(CurrentComfort, 0f, MaxComfort);
            CurrentHunger = Mathf.Clamp(CurrentHunger, 0f, MaxHunger);
            CurrentThirst = Mathf.Clamp(CurrentThirst, 0f, MaxThirst);
            TargetHealth = CurrentHealth;
            TargetStamina = CurrentStamina;
            TargetSanity = CurrentSanity;
            TargetHunger = CurrentHunger;
            TargetThirst = CurrentThirst;
            // Seeding the last-sent values keeps the first tick from firing spurious change
            // signals.
            _lastEmittedAir = CurrentAir;
            _lastEmittedComfort = CurrentComfort;
            // Seed the latch flags from the already-clamped stamina so a resume value above the
            // unlock threshold doesn't need a drain round-trip before regen and sprint both work.
            UpdateExhaustionFlags();
            // Sends the starting state once so listeners have values before the first tick.
            NotifyChange();
        }

        public override void _PhysicsProcess(double delta)
        {
            // Only the owning peer simulates its own vitals; without a multiplayer peer it always simulates.
            if (IsInsideTree() && Multiplayer.HasMultiplayerPeer() && !IsMultiplayerAuthority()) return;
            float dt = (float)delta;
            // Runs before the sims, so what is sent this tick reflects the previous tick's end
            // state.
            PushReplication(dt);

            bool acting = false;
            if (_body != null && _body.Medium != PlayerController.MovementMedium.Fly)
            {
                // Planar speed squared above 0.01 means faster than 0.1 m/s. Vertical speed
                // (falling, jumping) doesn't count as moving.
                bool moving = (_body.Velocity.X * _body.Velocity.X + _body.Velocity.Z * _body.Velocity.Z) > 0.01f;
                // Exertion costs more the closer the player is to their carry limit.
                var bag = _bag ??= _body.GetNodeOrNull<Zalteno.Core.Items.PlayerInventory>("Inventory");
                float loadF = 1f;
                if (bag != null && bag.CarryLimit > 0f)
                    loadF = 1f + Mathf.Clamp(bag.TotalWeight / bag.CarryLimit - 0.5f, 0f, 2f); // 1× empty → up to 3× over the limit

                if (_body.IsSprinting && moving)
                {
                    ConsumeStamina(SprintStaminaDrain * loadF * dt);
                    acting = true;
                }
                else if (_body.IsJogging && moving)
                {
                    ConsumeStamina(JogStaminaDrain * loadF * dt);
                    acting = true;
                }
                if (_body.JumpedThisFrame)   // a jump is a burst — a flat per-jump cost, not a rate
                {
                    // Not scaled by dt: the cost is paid once, on the frame of the jump.
                    ConsumeStamina(JumpStaminaCost * loadF);
                    acting = true;
                }
                // Swimming relative to the water's own flow drains stamina; treading water drains nothing.
                Vector3 laggingWater = _body.Velocity - _body.WaterFlow; laggingWater.Y = 0f;
                if (_body.Medium == PlayerController.MovementMedium.Water && laggingWater.LengthSquared() > 0.09f)
                {
                    ConsumeStamina(SwimStaminaDrain * loadF * dt);
                    acting = true;
                }
            }
            // Idling or walking: the stamina bar rises after the regen delay since stamina was last spent,
            // at a reduced rate while moving at a walk and the full rate while standing still.
            if (acting) _timeSinceExertion = 0f;
            else
            {
                _timeSinceExertion += dt;
                if (_timeSinceExertion >= StaminaRegenDelay && CurrentStamina < MaxStamina)
                {
                    float planarVelSq = (_body != null) ? (_body.Velocity.X * _body.Velocity.X + _body.Velocity.Z * _body.Velocity.Z) : 0f;
                    // A walk, or slow movement that is neither sprint nor jog, regenerates at
                    // WalkStaminaRegenRatio. With no body, the full rate applies.
                    float rate = (_body != null && (_body.IsWalking || (planarVelSq > 0.01f && !_body.IsSprinting && !_body.IsJogging)))
                        ? WalkStaminaRegenRatio : 1f;   // moving at a walk → the fractional rate; standing still → the full rate
                    CurrentStamina = Mathf.Min(MaxStamina, CurrentStamina + StaminaRegenRate * rate * dt);
                }
            }
            // Runs after every stamina change this tick, so CanRun and CanJog match the final
            // stamina.
            UpdateExhaustionFlags();
            // Order matters here. Calm feeds dread, sanity and comfort. Dread sets _hasMobsNearby
            // before the sanity phases read it. Wetness and elements run before comfort uses them.
            SimulateMonolithCalm(dt);          // first — the sims after it read _calm
            SimulateMobDread(dt);
            SimulateSanity(dt);
            SimulateWetness(dt);
            SimulateElements(dt);
            SimulateComfort(dt);
            SimulateNeeds(dt);                // hunger & thirst
            SimulateAir(dt);                  // oxygen
            SimulateNaturalHealing(dt);
            SimulateSleep(dt);

            // Notify whenever a vital has moved noticeably since it was last sent.
            if (Mathf.Abs(CurrentHealth - _lastEmittedHealth) > 0.01f
                || Mathf.Abs(CurrentStamina - _lastEmittedStamina) > 0.01f
                || Mathf.Abs(CurrentSanity - _lastEmittedSanity) > 0.01f
                || Mathf.Abs(CurrentComfort - _lastEmittedComfort) > 0.01f
                || Mathf.Abs(CurrentAir - _lastEmittedAir) > 0.01f)
                NotifyChange();
        }

        // Submerged with air left drains CurrentAir at AirDrainRate; submerged with none deals
        // DrowningDamage through TakeDamage. Above the surface air refills toward MaxAir at AirRegenRate.
        void SimulateAir(float dt)
        {
            if (IsSubmerged)
            {
                if (CurrentAir > 0f)
                {
                    CurrentAir = Mathf.Max(0f, CurrentAir - AirDrainRate * dt);
                    // Fires only on the tick the air reaches zero. Later ticks take the
                    // drowning-damage branch instead.
                    if (CurrentAir <= 0f) EmitSignal(SignalName.AirDepleted);
                }
                else
                    TakeDamage(DrowningDamage * dt, cause: Zalteno.Core.Combat.DeathCause.Drowning);
            }
            else if (CurrentAir < MaxAir)
                CurrentAir = Mathf.Min(MaxAir, CurrentAir + AirRegenRate * dt);

            // AirChanged tracks its own last-sent value, separate from the NotifyChange check at
            // the end of the tick.
            if (Mathf.Abs(CurrentAir - _lastEmittedAir) > 0.01f)
            {
                _lastEmittedAir = CurrentAir;
                EmitSignal(SignalName.AirChanged, CurrentAir, MaxAir);
            }
        }

        /// <summary>Eases the comfort toward what the effective temperature allows; freezing wears sanity
        /// down, and staying warm restores a touch of it.</summary>
        internal void SimulateComfort(float dt)
        {
            // Burning drops comfort fast, at 40 per second, and skips the temperature model along
            // with its sanity effects.
            if (IsBurning) { TargetComfort = 0f; CurrentComfort = Mathf.MoveToward(CurrentComfort, 0f, 40f * dt); return; }

            bool heated = _body?.CurrentSeat is { Heated: true };   // on a heated seat

            // The exterior: feels-like outside blended toward the plain air temperature by how enclosed you are.
            var wm = Zalteno.Core.World.Weather.WeatherManager.Instance;
            float feels = wm?.AtPlayer.FeelsLikeC ?? 15f, open = wm?.AtPlayer.TemperatureC ?? 15f;
            // IndoorShare 0 uses the feels-like value and 1 uses the plain air temperature. For
            // example, feels 2 °C and air 8 °C at a share of 0.5 gives 5 °C.
            float exterior = Mathf.Lerp(feels, open, IndoorShare);
            // A forced ambient overrides both the heated seat and ground heat. A heated seat
            // ignores the outside and the ground.
            float ambientF = _forcedAmbientFeelsLike ?? (heated ? CabinHeatedC : exterior + GroundHeatC);

            float effective;
            // Split at the cabin temperature. Below it, wetness chills by up to 8 °C and stored
            // fire warmth counts as insulation. Above it, wetness cools by up to 5 °C and fire
            // resistance offsets volcanic heat.
            if (ambientF <= CabinHeatedC)
                // Cool side: wetness chills, clothing and stored fire warmth insulate, fires add heat.
                effective = Zalteno.Core.Client.ScreenFx.ScreenFxModel.Clothed(ambientF - 8f * WetnessFraction, ClothingWarmth + StoredFireWarmth)
                    + (_fires.HoldingFire ? 3f : 0f)
                    + _fires.Warmth * 20f;
            else
            {
                float warmth = Zalteno.Core.Client.ScreenFx.ScreenFxModel.Clothed(ambientF, ClothingWarmth) - ambientF;
                // Full fire resistance (factor 0) removes all of the ground heat added above. No
                // resistance removes none of it.
                float volcanicHeat = (1f - FireResistanceFactor) * (_forcedAmbientFeelsLike == null && !heated ? GroundHeatC : 0f);
                float wet = 5f * WetnessFraction;
                float neighbourFires = _fires.Warmth * 15f;
                effective = ambientF + warmth + neighbourFires - volcanicHeat - wet;
            }

            if (effective >= 18f && effective <= 24f)
                TargetComfort = 100f;
            else if (effective < 18f)
            {
                float coldExcess = 18f - effective;            // degrees colder than comfort
                // Each degree below 18 °C costs 3.5 comfort. For example, 8 °C is 10 degrees
                // colder, giving 65, and 0 is reached at about −10.6 °C.
                float inside = Mathf.Clamp(100f - coldExcess * 3.5f, 0f, 100f);
                // A fully enclosed player never drops below 30 comfort from cold, and half
                // enclosed never below 15. Heat gets no such floor.
                TargetComfort = Mathf.Max(inside, 30f * IndoorShare);  // enclosure gives a comfort floor in the cold
            }
            else
            {
                float warmExcess = effective - 24f;            // degrees hotter than comfort
                TargetComfort = Mathf.Clamp(100f - warmExcess * 3.5f, 0f, 100f);
            }

            // Monolith calm pulls comfort toward full.
            TargetComfort = Mathf.Lerp(TargetComfort, 100f, _calm);

            // Comfort moves at most 20 per second, so the extremes take several seconds to reach.
            CurrentComfort = Mathf.MoveToward(CurrentComfort, TargetComfort, 20f * dt);
            if (CurrentComfort < 20f)        // freezing slowly wears the sanity down
                AdjustSanity(-((20f - CurrentComfort) / 20f) * 0.15f * dt);
            else if (CurrentComfort >= StoredFireWarmthDecaySeconds && IsWarmed)
                AdjustSanity(0.05f * dt);
        }

        /// <summary>
        /// Hunger/thirst mechanics: ticking down at constant rate (with sprint multiplier),
        /// active consumables filling the stats, gradual restoration toward the targets,
        /// bleeding and pain, and HP drain when starving or parched.
        /// </summary>
        void SimulateNeeds(float dt)
        {
            bool sprinting = _body?.IsSprinting ?? false;

            // Easygoing drains needs at a small fraction of the normal rate.
            float needBonus = (Zalteno.Core.App.DifficultyRules.Active == Zalteno.Core.App.DifficultyRules.Difficulty.Easygoing)
                ? 0.05f : 1f;
            // Easygoing cuts drain to 5%. For example, a drain of 1 per second becomes 0.05, or 2
            // per second while sprinting with a ×2 factor becomes 0.1.
            float hungerDrain = HungerDrain * (sprinting ? HungerSprintFactor : 1f) * needBonus * dt;
            float thirstDrain = ThirstDrain * (sprinting ? ThirstSprintFactor : 1f) * needBonus * dt;
            TargetHunger = Mathf.Max(0f, TargetHunger - hungerDrain);
            // The target drains at the same rate as the current value. Without this, a pending
            // fill would keep its full size while the needs drop under it.
            TargetThirst = Mathf.Max(0f, TargetThirst - thirstDrain);

            // The backing fields are written directly, not through the properties, so TargetHunger
            // and TargetThirst keep their gap and the gradual fill below still runs.
            _currentHunger = Mathf.Max(0f, _currentHunger - hungerDrain);
            _currentThirst = Mathf.Max(0f, _currentThirst - thirstDrain);

            // --- Active consumption: per-item fill rates ---
            if (_activeConsumables.Count > 0)
            {
                // Walks backwards so that RemoveAt(i) never skips the next consumable.
                for (int i = _activeConsumables.Count - 1; i >= 0; i--)
                {
                    var consumable = _activeConsumables[i];

                    // Advance each effect's remaining amount
                    for (int j = consumable.Effects.Count - 1; j >= 0; j--)
                    {
                        var effect = consumable.Effects[j];
                        // A step never delivers more than what is left. For example, with Rate 10
                        // and dt 0.016 the step is 0.16, but with only 0.1 remaining it is 0.1.
                        float stepAmount = Mathf.Min(effect.Remaining, effect.Rate * dt);
                        if (stepAmount > 0f)
                        {
                            switch (effect.Stat)
                            {
                                case Zalteno.Core.Items.VitalStat.Hunger: _currentHunger = Mathf.Min(MaxHunger, _currentHunger + stepAmount); break;
                                case Zalteno.Core.Items.VitalStat.Thirst: _currentThirst = Mathf.Min(MaxThirst, _currentThirst + stepAmount); break;
                                case Zalteno.Core.Items.VitalStat.Health: _currentHealth = Mathf.Min(MaxHealth, _currentHealth + stepAmount); break;
                                // Stamina raised by food can clear the exhaustion latch, so the
                                // flags are refreshed at once rather than waiting for the next
                                // tick.
                                case Zalteno.Core.Items.VitalStat.Stamina: _currentStamina = Mathf.Min(MaxStamina, _currentStamina + stepAmount); UpdateExhaustionFlags(); break;
                                case Zalteno.Core.Items.VitalStat.Sanity: _currentSanity = Mathf.Min(MaxSanity, _currentSanity + stepAmount); break;
                                // With the injury layers off, a bleeding treatment restores health and a pain
                                // treatment restores sanity instead.
                                case Zalteno.Core.Items.VitalStat.Bleeding: if (!BleedingAndPainModelled) _currentHealth = Mathf.Min(MaxHealth, _currentHealth + stepAmount); break;
                                case Zalteno.Core.Items.VitalStat.Pain: if (!BleedingAndPainModelled) _currentSanity = Mathf.Min(MaxSanity, _currentSanity + stepAmount); break;
                            }
                            effect.DeliveredAmount += stepAmount;
                        }
                        // An effect whose stat is already at its maximum is dropped even if not
                        // fully delivered. Further ticks would add nothing, and the consumable
                        // slot stays blocked until it is gone. Bleeding and Pain never count as
                        // capped, so they end only when reached.
                        bool capped = effect.Stat switch
                        {
                            Zalteno.Core.Items.VitalStat.Hunger => _currentHunger >= MaxHunger - 0.001f,
                            Zalteno.Core.Items.VitalStat.Thirst => _currentThirst >= MaxThirst - 0.001f,
                            Zalteno.Core.Items.VitalStat.Health => _currentHealth >= MaxHealth - 0.001f,
                            Zalteno.Core.Items.VitalStat.Stamina => _currentStamina >= MaxStamina - 0.001f,
                            Zalteno.Core.Items.VitalStat.Sanity => _currentSanity >= MaxSanity - 0.001f,
                            _ => false
                        };
                        if (effect.IsReached || capped)
                            consumable.Effects.RemoveAt(j);
                    }

                    if (consumable.IsComplete)
                        _activeConsumables.RemoveAt(i);
                }
            }

            // Gradual restoration toward TargetHunger/TargetThirst/TargetHealth
            if (_currentHunger < TargetHunger)
            {
                // While any consumable is active, the gradual fills pause so the two sources don't
                // stack. The target is kept and resumes once the list empties.
                if (_activeConsumables.Count == 0)
                {
                    _currentHunger = Mathf.MoveToward(_currentHunger, TargetHunger, HungerFillRate * dt);
                }
            }
            else
                TargetHunger = _currentHunger;

            if (_currentThirst < TargetThirst)
            {
                if (_activeConsumables.Count == 0)
                {
                    _currentThirst = Mathf.MoveToward(_currentThirst, TargetThirst, ThirstFillRate * dt);
                }
            }
            else
                TargetThirst = _currentThirst;

            if (_currentHealth < TargetHealth)
            {
                if (_activeConsumables.Count == 0)
                {
                    _currentHealth = Mathf.MoveToward(_currentHealth, TargetHealth, HealthFillRate * dt);
                }
            }
            else if (TargetHealth < _currentHealth)
                TargetHealth = _currentHealth;

            if (_currentStamina < TargetStamina)
            {
                if (_activeConsumables.Count == 0)
                {
                    _currentStamina = Mathf.MoveToward(_currentStamina, TargetStamina, StaminaFillRate * dt);
                    UpdateExhaustionFlags();
                }
            }
            else if (TargetStamina < _currentStamina)
                TargetStamina = _currentStamina;

            if (_currentSanity < TargetSanity)
            {
                if (_activeConsumables.Count == 0)
                {
                    _currentSanity = Mathf.MoveToward(_currentSanity, TargetSanity, SanityFillRate * dt);
                }
            }
            else if (TargetSanity < _currentSanity)
                TargetSanity = _currentSanity;

            // --- Bleeding & pain, only while modelled: bleeding deals damage and eases off, pain eases off.
            if (BleedingAndPainModelled)
            {
                if (CurrentBleeding > 0f)
                {
                    // Damage is proportional to the bleeding amount and is attributed to the last
                    // attacker.
                    TakeDamage(CurrentBleeding * BleedDamagePerPoint * dt, cause: Zalteno.Core.Combat.DeathCause.FromBloodLoss(LastAttacker));
                    CurrentBleeding = Mathf.Max(0f, CurrentBleeding - BleedDecay * dt);
                }
                if (CurrentPain > 0f)
                    CurrentPain = Mathf.Max(0f, CurrentPain - PainDecay * dt);
            }

            // Starving: drain once empty.
            if (_currentHunger <= 0f)
            {
                // The Easygoing multiplier reuses this ratio (0.10), so starving damage drops to a
                // tenth.
                float mult = (Zalteno.Core.App.DifficultyRules.Active == Zalteno.Core.App.DifficultyRules.Difficulty.Easygoing) ? RunEnergyThresholdRatio : 1f;
                TakeDamage(StarvingDamage * mult * dt, cause: Zalteno.Core.Combat.DeathCause.Starvation);
            }

            // Parched: same as starving but for thirst.
            if (_currentThirst <= 0f)
            {
                float mult = (Zalteno.Core.App.DifficultyRules.Active == Zalteno.Core.App.DifficultyRules.Difficulty.Easygoing) ? RunEnergyThresholdRatio : 1f;
                TakeDamage(ParchedDamage * mult * dt, cause: Zalteno.Core.Combat.DeathCause.Dehydration);
            }
        }

        /// <summary>
        /// Refreshes the monolith calm at the player's position on a fixed cadence.
        /// </summary>
        void SimulateMonolithCalm(float dt)
        {
            _calmTimer -= dt;
            if (_calmTimer > 0f) return;
            // The calm is sampled four times a second. Between samples, _calm holds its last
            // value.
            _calmTimer = SendInterval;                 // fixed cadence — no per-frame scan
            var roots = Zalteno.Core.World.Roots.RootField.Current;
            // With no body or no world, calm is 0. When there is no root field, no attunement
            // predicate is passed.
            _calm = (_body == null || Zalteno.Core.World.WorldRuntime.Current is not { } world) ? 0f
                : Zalteno.Core.World.Landmarks.MonolithSites.CalmAt(world.Field, _body.GlobalPosition, world.HeightAt,
                    roots != null ? new Func<Zalteno.Core.World.Landmarks.MonolithId, bool>(roots.IsAttuned) : null);
        }

        internal void SimulateSanity(float dt)
        {
            var timeSim = Zalteno.Core.World.Sky.TimeManager.Instance;
            // With no time manager, this skips the time-of-day phases and also the monolith's
            // direct sanity heal.
            if (timeSim == null) return;

            // The monolith heals sanity directly, in every phase and every weather.
            if (_calm > 0f) AdjustSanity(MonolithSanityRegen * _calm * dt);

            float drainScale = Zalteno.Core.World.Life.NightMenace.DreadScale(Zalteno.Core.World.Life.NightMenace.Now())
                * (Zalteno.Core.World.Roots.RootField.Current?.SanityDrainFactor ?? 1f);

            switch (timeSim.CurrentPhase)
            {
                case Zalteno.Core.World.Sky.TimePhase.Midnight:
                    // Midnight only uses a different drain rate when beings are near. Without them
                    // it regenerates the same way as night.
                    if (_hasMobsNearby)
                        AdjustSanity(-MidnightSanityDrain * drainScale * dt);
                    else
                        AdjustSanity(NightSanityRegen * dt);
                    break;
                case Zalteno.Core.World.Sky.TimePhase.Dusk:
                case Zalteno.Core.World.Sky.TimePhase.Night:
                    if (_hasMobsNearby)
                        AdjustSanity(-NightSanityDrain * drainScale * dt);
                    else
                        AdjustSanity(NightSanityRegen * dt);
                    break;
                case Zalteno.Core.World.Sky.TimePhase.Dawn:
                case Zalteno.Core.World.Sky.TimePhase.Morning:
                case Zalteno.Core.World.Sky.TimePhase.Afternoon:
                    // In daytime, beings nearby stop regen but cause no phase drain. Their dread
                    // still drains through SimulateMobDread.
                    if (!_hasMobsNearby)
                        AdjustSanity(DaySanityRegen * dt);
                    break;
            }
        }
        /// <summary>
        /// Beings drawing near drain sanity continuously, scaled down by the monolith's calm. The dread
        /// scan runs on a fixed cadence and also refreshes <see cref="HasMobsNearby"/>.
        /// </summary>
        void SimulateMobDread(float dt)
        {
            // With no body there is nothing to scan, so threat state is cleared rather than left
            // stale.
            if (_body == null)
            {
                _hasMobsNearby = false;
                _dread = 0f;
                return;
            }
            _dreadTimer -= dt;
            if (_dreadTimer <= 0f)
            {
                _dreadTimer = SendInterval;
                _dread = Zalteno.Core.World.Life.Dread.Around(_body, PanicMobRadius, out bool inRange);
                // A being in range counts as nearby even when it adds no dread, which blocks regen
                // in every phase.
                _hasMobsNearby = inRange || _dread > 0f;
            }

            // Full calm cancels dread entirely, and time of day doesn't scale it.
            float sanityDrain = _dread * (1f - _calm);  // no night scaling
            if (sanityDrain > 0f) AdjustSanity(-PanicMobDrain * sanityDrain * dt);
        }

        /// <summary>Whether any being is near — read by the time-of-day sanity phases. Refreshed by
        /// <see cref="SimulateMobDread"/>. Settable for tests.</summary>
        public bool HasMobsNearby { get => _hasMobsNearby; internal set => _hasMobsNearby = value; }

        /// <summary>The monolith gradient's current calm (0 out past the calm radius → 1 at the shrine).</summary>
        public float MonolithCalm => _calm;

        /// <summary>True when the monolith calm is above a small threshold.</summary>
        public bool IsAttuned => _calm > JogRecoveryRatio;
    }
}
