/*
 * Applies damage, healing, stamina and sanity changes to the player's meters, saves and reloads
 * them as a dictionary, and keeps peers in step over the network. Local changes move both a
 * current and a target value, then NotifyChange emits the UI signals. PushReplication, fed a frame
 * delta, sends a snapshot when meters drift far enough or time runs out. A non-server owner
 * submits to peer 1, which applies the values and rebroadcasts them to joined peers, who apply
 * them through ApplyReplicated. Kill and ServerRestore send the request to the owning peer,
 * because the change must happen there.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.Creatures;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Stats;
using Zalteno.Core.World;

namespace Zalteno.Core.Actor.Player
{
	public partial class PlayerVitals : Node
	{
		/// <summary>
		/// Restates a consumable's effects in the vitals THIS player's profile models (see
		/// BleedingAndPainModelled): kept whole when bleeding/pain are modelled; otherwise bleeding
		/// changes become a health change and pain changes a sanity change, so the simpler
		/// chain doesn't show meters an effect can't reach.
		/// </summary>
		public static List<(string stat, float amount)> Resolve(IReadOnlyList<ItemEffect> effects)
		{
			// Each effect yields exactly one entry on every branch, so the list is pre-sized to
			// the input count.
			var resolved = new List<(string stat, float amount)>(effects.Count);
			foreach (var effect in effects)
			{
				float amount = effect.Amount;
				if (BleedingAndPainModelled || effect.Stat is not (VitalStat.Bleeding or VitalStat.Pain))
				{
					// Entries kept whole use the effect's Label as the stat name, not its enum
					// value.
					resolved.Add((effect.Label, amount));
					continue;
				}
				switch (effect.Stat)
				{
					case VitalStat.Bleeding:
						// The sign flips, so worsening bleeding costs health and treating it
						// restores health: a bleeding effect of +20 becomes Health -5, and one of
						// -20 becomes Health +5.
						resolved.Add(("Health", -amount * 0.25f));
						break;
					case VitalStat.Pain:
						// A pain effect of -10 becomes Sanity +5.
						resolved.Add(("Sanity", -amount * 0.5f));
						break;
				}
			}
			return resolved;
		}

		public void TakeDamage(float amount, bool playSfx = true, bool cancelAttack = true, DeathCause? cause = null)
		{
			// Zero or negative damage is ignored, as is any hit on a player already at zero.
			// Because of the zero check, the death branches below run once per death.
			if (amount <= 0f || CurrentHealth <= 0f)
				return;
			var runtime = WorldRuntime.Current;
			// While a world runtime exists but has not released the player, damage is dropped.
			// With no runtime, damage applies.
			if (runtime != null && !runtime.IsPlayerReleased)
				return;
			if (cause.HasValue)
				LastDamageCause = cause.Value;
			// If no hit has been flagged, the hit point falls back to the body position with zero
			// velocity, so a death hit still has a point to replicate. The flag is then cleared so
			// one hit is used once.
			if (!_hitRecorded)
			{
				LastHitVelocity = Vector3.Zero;
				LastHitPoint = _body?.GlobalPosition ?? Vector3.Zero;
			}
			_hitRecorded = false;
			// Current and target health drop by the same amount, and both stop at zero.
			_currentHealth = Mathf.Max(0f, _currentHealth - amount);
			TargetHealth = Mathf.Max(0f, TargetHealth - amount);
			_sinceHarmed = 0f;
			NotifyChange();
			// Only the peer that owns the body records damage stats.
			if (_body?.IsMultiplayerAuthority() ?? false)
				CharacterStatsTracker.Current?.RecordDamageTaken(amount, cause ?? LastDamageCause);
			if (_currentHealth <= 0f)
			{
				// LastDamageCause has already taken any passed cause, so it wins unless its Kind
				// is the default. Then the passed cause, or Unknown, is used.
				CauseOfDeath = LastDamageCause.Kind == default ? (cause ?? DeathCause.Unknown) : LastDamageCause;
				SendDeathHit();
				if (_body?.IsMultiplayerAuthority() ?? false)
					CharacterStatsTracker.Current?.RecordDeath();
			}
			// Hits below 0.5 make no sound. The third argument grows with damage: 10 damage gives
			// 0, 2 gives -2, and anything from 26 up is capped at 4.
			if (playSfx && amount >= 0.5f && _body != null)
			{
				Sfx.Play(Sfx.Voiced(SfxCue.Hurt, _body.Body), _body.GlobalPosition + Vector3.Up * 1.5f,
					Mathf.Clamp((amount - 10f) * 0.25f, -4f, 4f));
			}
			if (cancelAttack && _body != null && _body.IsAttacking)
				_body.CancelAttack("damaged");
			// HealthDepleted is emitted last, after the sound and the attack cancel.
			if (_currentHealth <= 0f)
				EmitSignal(SignalName.HealthDepleted);
		}

		public void Heal(float amount)
		{
			if (amount <= 0f)
				return;
			// Health is capped at MaxHealth and the target is only raised, never lowered. The stat
			// records the requested amount, so healing 20 at 95/100 records 20.
			_currentHealth = Mathf.Min(MaxHealth, _currentHealth + amount);
			TargetHealth = Mathf.Max(TargetHealth, _currentHealth);
			NotifyChange();
			if (_body?.IsMultiplayerAuthority() ?? false)
				CharacterStatsTracker.Current?.RecordHealed(amount);
		}

		public void ConsumeStamina(float amount)
		{
			if (amount <= 0f)
				return;
			_currentStamina = Mathf.Max(0f, _currentStamina - amount);
			TargetStamina = Mathf.Max(0f, TargetStamina - amount);
			// Resetting the exertion timer restarts the delay before stamina recovers.
			_timeSinceExertion = 0f;
			UpdateExhaustionFlags();
		}

		public void RestoreStamina(float amount)
		{
			if (amount <= 0f)
				return;
			_currentStamina = Mathf.Min(MaxStamina, _currentStamina + amount);
			TargetStamina = Mathf.Max(TargetStamina, _currentStamina);
			UpdateExhaustionFlags();
		}

		public void AdjustSanity(float delta)
		{
			float previous = _currentSanity;
			_currentSanity = Mathf.Clamp(_currentSanity + delta, 0f, MaxSanity);
			// A drop moves the target down by the raw delta, floored at zero. A gain only raises
			// the target to at least the new current value.
			if (delta < 0f)
				TargetSanity = Mathf.Max(0f, TargetSanity + delta);
			else
				TargetSanity = Mathf.Max(TargetSanity, _currentSanity);
			// The signal fires only on the step from positive to zero, so further drains at zero
			// don't emit it again.
			if (previous > 0f && _currentSanity <= 0f)
				EmitSignal(SignalName.SanityDepleted);
		}

		public void RecordMobHit(bool isCritical = false)
		{
			// A non-positive boost leaves sanity untouched.
			float boost = isCritical ? MobCritSanityBoost : MobHitSanityBoost;
			if (boost > 0f)
				AdjustSanity(boost);
		}

		public void RecordMobHit(HitZone zone)
		{
			// Only a head hit counts as critical.
			RecordMobHit(zone == HitZone.Head);
		}

		public Godot.Collections.Dictionary Capture()
		{
			// The keys here must match the ones Restore reads back.
			return new Godot.Collections.Dictionary
			{
				["health"] = CurrentHealth,
				["stamina"] = CurrentStamina,
				["sanity"] = CurrentSanity,
				["air"] = CurrentAir,
				["comfort"] = CurrentComfort,
				["hunger"] = CurrentHunger,
				["thirst"] = CurrentThirst,
				["target_hunger"] = TargetHunger,
				["target_thirst"] = TargetThirst,
				["target_health"] = TargetHealth,
				["bleeding"] = CurrentBleeding,
				["pain"] = CurrentPain,
				["wetness"] = CurrentWetness,
				["burn"] = CurrentBurn,
				["stored_fire_warmth"] = StoredFireWarmth,
			};
		}

		public void Restore(Godot.Collections.Dictionary meters)
		{
			// Each meter is clamped to zero through its maximum. A missing key keeps the meter's
			// present value.
			CurrentHealth = Clamped(meters, "health", CurrentHealth, MaxHealth);
			CurrentStamina = Clamped(meters, "stamina", CurrentStamina, MaxStamina);
			CurrentSanity = Clamped(meters, "sanity", CurrentSanity, MaxSanity);
			CurrentAir = Clamped(meters, "air", CurrentAir, MaxAir);
			CurrentComfort = Clamped(meters, "comfort", CurrentComfort, MaxComfort);
			CurrentHunger = Clamped(meters, "hunger", CurrentHunger, MaxHunger);
			CurrentThirst = Clamped(meters, "thirst", CurrentThirst, MaxThirst);
			// Targets are read after their current meters, so a missing target falls back to the
			// value just restored. These read the Variant with a direct float cast, where Clamped
			// goes through AsDouble.
			TargetHunger = meters.TryGetValue("target_hunger", out var targetHunger)
				? Mathf.Clamp((float)targetHunger, 0f, MaxHunger)
				: CurrentHunger;
			TargetThirst = meters.TryGetValue("target_thirst", out var targetThirst)
				? Mathf.Clamp((float)targetThirst, 0f, MaxThirst)
				: CurrentThirst;
			TargetHealth = meters.TryGetValue("target_health", out var targetHealth)
				? Mathf.Clamp((float)targetHealth, 0f, MaxHealth)
				: CurrentHealth;
			CurrentBleeding = Clamped(meters, "bleeding", CurrentBleeding, 100f);
			CurrentPain = Clamped(meters, "pain", CurrentPain, 100f);
			CurrentWetness = Clamped(meters, "wetness", CurrentWetness, 100f);
			CurrentBurn = Clamped(meters, "burn", CurrentBurn, MaxBurnDuration);
			StoredFireWarmth = Clamped(meters, "stored_fire_warmth", StoredFireWarmth, MaxStoredFireWarmth);
			// Soaked is recomputed from wetness with a previous state of false.
			IsSoaked = WetnessModel.Soaked(CurrentWetness, false);
			// Active consumables are not part of the snapshot and are dropped.
			_activeConsumables.Clear();
			// A snapshot taken at death reloads at 10% health: a MaxHealth of 100 gives 10.
			if (CurrentHealth <= 0f)
				CurrentHealth = MaxHealth * 0.1f;
			UpdateExhaustionFlags();
			NotifyChange();
		}

		private static float Clamped(Godot.Collections.Dictionary meters, string key, float fallback, float max)
		{
			if (!meters.TryGetValue(key, out var value))
				return fallback;
			return Mathf.Clamp((float)value.AsDouble(), 0f, max);
		}

		public void SetValues(float health, float stamina, float sanity, float air = -1f)
		{
			CurrentHealth = Mathf.Clamp(health, 0f, MaxHealth);
			CurrentStamina = Mathf.Clamp(stamina, 0f, MaxStamina);
			CurrentSanity = Mathf.Clamp(sanity, 0f, MaxSanity);
			// The default air of -1 leaves air as it is.
			if (air >= 0f)
				CurrentAir = Mathf.Clamp(air, 0f, MaxAir);
			UpdateExhaustionFlags();
			NotifyChange();
		}

		public void Revive(float healthFraction = 1f, float staminaFraction = 1f, float sanityFraction = 0.65f)
		{
			ResetConsumables();
			CauseOfDeath = default;
			LastDamageCause = default;
			LastAttacker = null;
			// Each fraction is clamped to 0.1 through 1, so revival gives at least 10% of each
			// meter. The default sanity of 0.65 with MaxSanity 100 gives 65.
			CurrentHealth = MaxHealth * Mathf.Clamp(healthFraction, 0.1f, 1f);
			CurrentStamina = MaxStamina * Mathf.Clamp(staminaFraction, 0.1f, 1f);
			CurrentSanity = MaxSanity * Mathf.Clamp(sanityFraction, 0.1f, 1f);
			CurrentHunger = MaxHunger;
			CurrentThirst = MaxThirst;
			CurrentAir = MaxAir;
			CurrentComfort = MaxComfort;
			CurrentBleeding = 0f;
			CurrentPain = 0f;
			CurrentWetness = 0f;
			CurrentBurn = 0f;
			StoredFireWarmth = 0f;
			IsSoaked = false;
			IsFreezing = false;
			IsOverheating = false;
			_sprintExhausted = false;
			_jogExhausted = false;
			NotifyChange();
		}

		private void UpdateExhaustionFlags()
		{
			// Jogging uses hysteresis: exhaustion sets at or below the threshold ratio and clears
			// only when stamina climbs back to the recovery ratio.
			if (CurrentStamina <= MaxStamina * JogEnergyThresholdRatio)
				_jogExhausted = true;
			else if (_jogExhausted && CurrentStamina >= MaxStamina * JogRecoveryRatio)
				_jogExhausted = false;

			// The sprint test is strict (<), while the jog test is <=. The early return keeps the
			// flag set while stamina stays under the threshold.
			if (CurrentStamina < MaxStamina * RunEnergyThresholdRatio)
			{
				_sprintExhausted = true;
				return;
			}
			if (_sprintExhausted && CurrentStamina >= MaxStamina * SprintRecoveryRatio)
				_sprintExhausted = false;
		}

		private void PushReplication(float dt)
		{
			var net = NetworkService.Instance;
			if (net == null || !net.IsOnline)
				return;
			// The timer only runs while online.
			_sinceSent += dt;
			// Health sends at once on a 0.5 change or on crossing zero either way.
			bool healthChanged = Mathf.Abs(CurrentHealth - _sentHealth) >= 0.5f
				|| (CurrentHealth <= 0f) != (_sentHealth <= 0f);
			bool vitalsChanged = Mathf.Abs(CurrentStamina - _sentStamina) >= 1f
				|| Mathf.Abs(CurrentSanity - _sentSanity) >= 1f;
			bool upkeepChanged = Mathf.Abs(CurrentHunger - _sentHunger) >= 1f
				|| Mathf.Abs(CurrentThirst - _sentThirst) >= 1f
				|| Mathf.Abs(CurrentWetness - _sentWetness) >= 1f
				|| Mathf.Abs(CurrentBleeding - _sentBleeding) >= 1f
				|| Mathf.Abs(CurrentPain - _sentPain) >= 1f
				|| (CurrentBurn > 0f) != (_sentBurn > 0f)
				|| Mathf.Abs(CurrentBurn - _sentBurn) >= 1f;
			// A snapshot goes out on a health change, or on another meter's change once
			// SendInterval has passed, or after 2 seconds as a heartbeat even with nothing
			// changed.
			if (!healthChanged && !((vitalsChanged || upkeepChanged) && _sinceSent >= SendInterval) && _sinceSent < 2f)
				return;

			// Baselines update before sending, so later drift is measured against what was just
			// sent.
			_sentHealth = CurrentHealth;
			_sentStamina = CurrentStamina;
			_sentSanity = CurrentSanity;
			_sentHunger = CurrentHunger;
			_sentThirst = CurrentThirst;
			_sentWetness = CurrentWetness;
			_sentBleeding = CurrentBleeding;
			_sentPain = CurrentPain;
			_sentBurn = CurrentBurn;
			_sinceSent = 0f;

			if (net.IsAuthority)
			{
				// The server broadcasts five values. Hunger, thirst, bleeding and pain go only
				// from a client to the server.
				GameSession.RpcJoined(this, MethodName.ReceiveVitals, new Variant[]
				{
					CurrentHealth, CurrentStamina, CurrentSanity, CurrentWetness, CurrentBurn,
				});
				return;
			}
			RpcId(1, MethodName.SubmitVitals, CurrentHealth, CurrentStamina, CurrentSanity, CurrentHunger,
				CurrentThirst, CurrentWetness, CurrentBleeding, CurrentPain, CurrentBurn);
		}

		public void ServerRestore(Godot.Collections.Dictionary meters)
		{
			// The owning peer restores directly. A server that doesn't own the player forwards to
			// the owner, and any other peer does nothing.
			if (IsMultiplayerAuthority())
			{
				Restore(meters);
				return;
			}
			var net = NetworkService.Instance;
			if (net != null && net.IsAuthority && net.IsOnline)
				RpcId(GetMultiplayerAuthority(), MethodName.RestoreOwned, meters);
		}

		[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
		private void RestoreOwned(Godot.Collections.Dictionary meters)
		{
			// Accepted only on the owning peer, and only from peer 1.
			if (IsMultiplayerAuthority() && Multiplayer.GetRemoteSenderId() == 1)
				Restore(meters);
		}

		public void Kill()
		{
			if (IsMultiplayerAuthority())
			{
				// Ten times MaxHealth reaches zero from any health. TakeDamage's guards still
				// apply, so a dead or unreleased player is unaffected.
				TakeDamage(MaxHealth * 10f, true, true, DeathCause.Suicide);
				return;
			}
			var net = NetworkService.Instance;
			if (net != null && net.IsAuthority && net.IsOnline)
				RpcId(GetMultiplayerAuthority(), MethodName.KillOwned);
		}

		[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
		private void KillOwned()
		{
			// Accepted only on the owning peer, and only from peer 1.
			if (IsMultiplayerAuthority() && Multiplayer.GetRemoteSenderId() == 1)
				TakeDamage(MaxHealth * 10f, true, true, DeathCause.Suicide);
		}

		private void SendDeathHit()
		{
			var net = NetworkService.Instance;
			if (net == null || !net.IsOnline)
				return;
			if (net.IsAuthority)
			{
				GameSession.RpcJoined(this, MethodName.ReceiveDeathHit, new Variant[] { LastHitPoint, LastHitVelocity });
				return;
			}
			RpcId(1, MethodName.SubmitDeathHit, LastHitPoint, LastHitVelocity);
		}

		[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
		private void SubmitDeathHit(Vector3 point, Vector3 velocity)
		{
			var net = NetworkService.Instance;
			// Only the body's owner may submit its death hit. The server stores a velocity capped
			// at length 20 but rebroadcasts the raw vector, and receivers cap it again.
			if (net == null || !net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority())
				return;
			RecordHit(point, velocity.LimitLength(20f));
			GameSession.RpcJoined(this, MethodName.ReceiveDeathHit, new Variant[] { point, velocity });
		}

		[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
		private void ReceiveDeathHit(Vector3 point, Vector3 velocity)
		{
			// The owner skips this, since it recorded the hit locally.
			if (!IsMultiplayerAuthority() && Multiplayer.GetRemoteSenderId() == 1)
				RecordHit(point, velocity.LimitLength(20f));
		}

		private void PlayConsumeCue(SfxCue cue)
		{
			if (_body == null || !GodotObject.IsInstanceValid(_body))
				return;
			Vector3 position = _body.GlobalPosition + Vector3.Up * 1.5f;
			// The cue plays locally first, so offline play still hears it before the network
			// return below.
			Sfx.Play(cue, position, 0f);
			var net = NetworkService.Instance;
			if (net == null || !net.IsOnline)
				return;
			if (net.IsAuthority)
			{
				GameSession.RpcJoined(this, MethodName.ReceiveConsumeCue, new Variant[] { (int)cue });
				return;
			}
			RpcId(1, MethodName.SubmitConsumeCue, (int)cue);
		}

		[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
		private void SubmitConsumeCue(int cue)
		{
			var net = NetworkService.Instance;
			// Rejects senders other than the owner, and any integer outside SfxCue.
			if (net == null || !net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority()
				|| !Enum.IsDefined(typeof(SfxCue), cue))
				return;
			var sfxCue = (SfxCue)cue;
			if (_body != null && GodotObject.IsInstanceValid(_body))
				Sfx.Play(sfxCue, _body.GlobalPosition + Vector3.Up * 1.5f, 0f);
			// The server plays the cue for itself, then relays it to joined peers.
			GameSession.RpcJoined(this, MethodName.ReceiveConsumeCue, new Variant[] { cue });
		}

		[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
		private void ReceiveConsumeCue(int cue)
		{
			// The owner already played the cue in PlayConsumeCue, so only other peers play it
			// here.
			if (!IsMultiplayerAuthority() && Multiplayer.GetRemoteSenderId() == 1
				&& Enum.IsDefined(typeof(SfxCue), cue)
				&& _body != null && GodotObject.IsInstanceValid(_body))
			{
				Sfx.Play((SfxCue)cue, _body.GlobalPosition + Vector3.Up * 1.5f, 0f);
			}
		}

		[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
		private void SubmitVitals(float health, float stamina, float sanity, float hunger, float thirst,
			float wetness, float bleeding, float pain, float burn = -1f)
		{
			var net = NetworkService.Instance;
			// Only the owner's own submissions are applied.
			if (net == null || !net.IsAuthority || Multiplayer.GetRemoteSenderId() != GetMultiplayerAuthority())
				return;
			ApplyReplicated(health, stamina, sanity, hunger, thirst, wetness, bleeding, pain, burn);
			// A burn of -1 marks it as absent, so the server's current burn is sent instead.
			GameSession.RpcJoined(this, MethodName.ReceiveVitals, new Variant[]
			{
				health, stamina, sanity, wetness, burn >= 0f ? burn : CurrentBurn,
			});
		}

		[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
		private void ReceiveVitals(float health, float stamina, float sanity, float wetness, float burn = -1f)
		{
			if (IsMultiplayerAuthority() || Multiplayer.GetRemoteSenderId() != 1)
				return;
			// Passing -1 leaves hunger, thirst, bleeding and pain at their local values on
			// receiving peers.
			ApplyReplicated(health, stamina, sanity, -1f, -1f, wetness, -1f, -1f, burn);
		}

		public void ApplyReplicated(float health, float stamina, float sanity, float hunger = -1f, float thirst = -1f,
			float wetness = -1f, float bleeding = -1f, float pain = -1f, float burn = -1f)
		{
			float previousHealth = CurrentHealth;
			// Non-finite health, stamina or sanity keep the previous value, and every value is
			// then clamped to its range.
			CurrentHealth = Mathf.Clamp(float.IsFinite(health) ? health : previousHealth, 0f, MaxHealth);
			CurrentStamina = Mathf.Clamp(float.IsFinite(stamina) ? stamina : CurrentStamina, 0f, MaxStamina);
			CurrentSanity = Mathf.Clamp(float.IsFinite(sanity) ? sanity : CurrentSanity, 0f, MaxSanity);
			// For the optional meters, a negative or non-finite value means "not sent" and is
			// skipped.
			if (hunger >= 0f && float.IsFinite(hunger))
				CurrentHunger = Mathf.Clamp(hunger, 0f, MaxHunger);
			if (thirst >= 0f && float.IsFinite(thirst))
				CurrentThirst = Mathf.Clamp(thirst, 0f, MaxThirst);
			if (wetness >= 0f && float.IsFinite(wetness))
			{
				CurrentWetness = Mathf.Clamp(wetness, 0f, 100f);
				// The present soaked state is passed as the previous one.
				IsSoaked = WetnessModel.Soaked(CurrentWetness, IsSoaked);
			}
			if (bleeding >= 0f && float.IsFinite(bleeding))
				CurrentBleeding = Mathf.Clamp(bleeding, 0f, 100f);
			if (pain >= 0f && float.IsFinite(pain))
				CurrentPain = Mathf.Clamp(pain, 0f, 100f);
			if (burn >= 0f && float.IsFinite(burn))
				CurrentBurn = Mathf.Clamp(burn, 0f, MaxBurnDuration);
			NotifyChange();
			// A replicated drop of more than 0.5 plays the hurt sound, scaled like TakeDamage: a
			// 30-point drop gives (30-10)*0.25 = 5, capped to 4.
			if (CurrentHealth < previousHealth - 0.5f && _body != null)
			{
				Sfx.Play(Sfx.Voiced(SfxCue.Hurt, _body.Body), _body.GlobalPosition + Vector3.Up * 1.5f,
					Mathf.Clamp((previousHealth - CurrentHealth - 10f) * 0.25f, -4f, 4f));
			}
			// Death is signalled only on the step from alive to zero, so repeated snapshots at
			// zero stay silent.
			if (previousHealth > 0f && CurrentHealth <= 0f)
			{
				GD.Print($"[net] {GetParent()?.Name} died (replicated)");
				EmitSignal(SignalName.HealthDepleted);
			}
		}

		private void NotifyChange()
		{
			// Stores the values last emitted. Both signals fire on every call, whether or not
			// anything changed.
			_lastEmittedHealth = CurrentHealth;
			_lastEmittedStamina = CurrentStamina;
			_lastEmittedSanity = CurrentSanity;
			_lastEmittedAir = CurrentAir;
			_lastEmittedComfort = CurrentComfort;
			EmitSignal(SignalName.VitalsChanged, CurrentHealth, MaxHealth, CurrentStamina, MaxStamina, CurrentSanity, MaxSanity);
			EmitSignal(SignalName.AirChanged, CurrentAir, MaxAir);
		}
	}
}
