/*
 * Builds a character's lifetime statistics from physics ticks and gameplay callbacks, keeping them
 * in a CharacterStats object that is loaded and saved through CharacterStatsStore and sent to the
 * server through the client session. When Official is true, local tracking is off: _Ready loads
 * nothing, the tick and every Record method return early, and only TakeOfficial replaces Stats.
 * Otherwise each tick turns the body's position change into distance and time, split by vehicle
 * seat, medium and stance, and marks the stats dirty. Flush writes and sends only dirty stats; it
 * runs every 30 seconds, on death, on leaving the tree and on a window close request.
 */
using Godot;
using System;
using System.Text.Json;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Stats
{
   public sealed partial class CharacterStatsTracker : Node
   {
      public const string NodeName = "CharacterStatsTracker";
      /// <summary>
      /// Set in _Ready and cleared in _ExitTree only while it still points at this instance, so an
      /// older tracker leaving the tree cannot clear a newer one.
      /// </summary>
      public static CharacterStatsTracker? Current { get; private set; }
      public required string PlayerId { get; init; }
      public required string CharacterId { get; init; }
      public required PlayerController Body { get; init; }
      public required GameClient Client { get; init; }
      public bool Official { get; init; }
      /// <summary>
      /// Starts as a fresh object; _Ready swaps in the stored copy for local trackers, and
      /// TakeOfficial swaps in server totals for official ones.
      /// </summary>
      public CharacterStats Stats { get; private set; } = new();
      private Vector3 _prevPosition;
      private bool _hasPrevPosition;
      /// <summary>
      /// Seat held on the previous tick; comparing against it makes a vehicle trip count once per
      /// seat change rather than once per tick.
      /// </summary>
      private Vehicles.Vehicle.Seat? _prevSeat;
      /// <summary>
      /// Length of the current airborne stretch, checked against the longest-air-time record on
      /// landing.
      /// </summary>
      private double _airTimeCurrent;
      private float _stepDistanceCarry;
      private double _saveTimer;
      /// <summary>
      /// Flush writes only while this is set, so periodic saves are skipped when nothing changed.
      /// </summary>
      private bool _dirty;
      private const double AutoSaveInterval = 30.0;
      /// <summary>
      /// A per-tick move longer than this is treated as a teleport: the baseline moves and the tick
      /// counts nothing, not even time.
      /// </summary>
      private const float TeleportDistanceThreshold = 100f;
      public override void _Ready()
      {
         Current = this;
         // Official trackers still register as Current but neither load nor send stats.
         if (Official) return;
         Stats = CharacterStatsStore.Load(PlayerId, CharacterId);
         _prevPosition = Body.GlobalPosition;
         _hasPrevPosition = true;
         _prevSeat = Body.CurrentSeat;
         // Sends the loaded stats at once so the server holds them from the start.
         Client.Session.SendStatsToServer(Stats);
      }
      public override void _ExitTree()
      {
         if (Current == this) Current = null;
         Flush();
      }
      public override void _Notification(int what)
      {
         // Flushes on a close request as well as on leaving the tree; the dirty check in Flush
         // stops a second write when nothing changed in between.
         if (what == NotificationWMCloseRequest) Flush();
      }
      public override void _PhysicsProcess(double delta)
      {
         var dt = (float)delta;
         // Zero or negative deltas are skipped, which also keeps the speed division below from
         // dividing by zero.
         if (Official || dt <= 0f) return;
         if (!GodotObject.IsInstanceValid(Body)) return;
         var pos = Body.GlobalPosition;
         // Takes a baseline without counting movement when no previous position exists yet.
         if (!_hasPrevPosition) { _prevPosition = pos; _hasPrevPosition = true; return; }
         var moved = (float)_prevPosition.DistanceTo(pos);
         if (moved > TeleportDistanceThreshold)
         {
            _prevPosition = pos;
            return;
         }
         _prevPosition = pos;
         // Every tick past the teleport check adds time, so it always marks the stats dirty.
         _dirty = true;
         Stats.PlayTimeSeconds += dt;
         Stats.CurrentLifeSeconds += dt;
         // The longest life is raised while the life runs, so it already includes the current one.
         if (Stats.CurrentLifeSeconds > Stats.LongestLifeSeconds) Stats.LongestLifeSeconds = Stats.CurrentLifeSeconds;
         var seat = Body.CurrentSeat;
         // A change to a non-null seat counts a trip, even a switch between seats of one vehicle;
         // leaving a seat only updates _prevSeat.
         if (seat != _prevSeat)
         {
            var enteredSpec = seat?.Vehicle?.Record?.Spec;
            if (enteredSpec != null) Stats.RecordVehicleTrip(enteredSpec.Id);
            _prevSeat = seat;
         }
         var spec = seat?.Vehicle?.Record?.Spec;
         // While seated, distance goes to the vehicle and the total but to no foot category, and
         // the air timer is reset without updating the air-time record.
         if (spec != null)
         {
            // Moves of 0.001 m or less are ignored as jitter.
            if (moved > 0.001f)
            {
               Stats.AddVehicleDistance(spec.Id, moved, seat!.IsHelm);
               Stats.DistanceTotalMeters += moved;
            }
            Stats.AddVehicleTime(spec.Id, dt, seat!.IsHelm);
            _airTimeCurrent = 0.0;
         }
         else
         {
            var medium = Body.Medium;
            if (moved > 0.001f)
            {
               Stats.DistanceTotalMeters += moved;
               // Categories take precedence in this order: water, wading, air, then on foot.
               if (medium == PlayerController.MovementMedium.Water) Stats.DistanceSwimMeters += moved;
               else if (Body.IsWading) Stats.DistanceWadeMeters += moved;
               else if (medium == PlayerController.MovementMedium.Air) Stats.DistanceAirMeters += moved;
               else
               {
                  Stats.DistanceFootMeters += moved;
                  // Steps assume a 0.75 m stride, and leftover distance carries to later ticks.
                  // For example, 2 m gives 2 steps and keeps 0.5 m.
                  _stepDistanceCarry += moved;
                  // The cast truncates, so a carry of 0.6 m gives 0 steps and stays whole for the
                  // next tick.
                  var steps = (long)(_stepDistanceCarry / 0.75f);
                  Stats.StepsCount += steps;
                  _stepDistanceCarry -= steps * 0.75f;
                  // Stance comes first, then speed: with WalkSpeed 4, moving 0.1 m in 0.02 s is 5
                  // m/s, above 4.5, so it counts as jogging.
                  if (Body.IsCrouching) Stats.DistanceCrouchMeters += moved;
                  else if (Body.IsSprinting) Stats.DistanceSprintMeters += moved;
                  else if (moved / dt > Body.WalkSpeed + 0.5f) Stats.DistanceJogMeters += moved;
                  else Stats.DistanceWalkMeters += moved;
               }
            }
            // A jump restarts the airborne stretch, so each jump is measured on its own.
            if (Body.JumpedThisFrame)
            {
               Stats.JumpsCount++;
               _airTimeCurrent = 0.0;
            }
            if (medium == PlayerController.MovementMedium.Air)
            {
               _airTimeCurrent += dt;
               Stats.AirTimeSeconds += dt;
            }
            else
            {
               // Landing compares the finished stretch with the record and then resets it.
               if (_airTimeCurrent > 0.0)
               {
                  if (_airTimeCurrent > Stats.LongestAirTimeSeconds) Stats.LongestAirTimeSeconds = _airTimeCurrent;
                  _airTimeCurrent = 0.0;
               }
               // Wading counts as time on foot, because only the Water medium counts as swimming
               // here.
               if (medium == PlayerController.MovementMedium.Water) Stats.TimeSwimmingSeconds += dt;
               else
               {
                  Stats.TimeOnFootSeconds += dt;
                  if (Body.IsCrouching) Stats.TimeCrouchingSeconds += dt;
               }
            }
         }
         // The timer advances only on counted ticks, so teleport ticks delay the autosave.
         _saveTimer += dt;
         if (_saveTimer >= AutoSaveInterval)
         {
            _saveTimer = 0.0;
            // The periodic flush runs inside a SafeFile.BackgroundWrites scope that is disposed
            // after Flush returns; the death, exit and close flushes run without it.
            using var _ = SafeFile.BackgroundWrites();
            Flush();
         }
      }
      public void Flush()
      {
         // Each call both saves locally and sends to the server, in that order.
         if (Official || !_dirty) return;
         _dirty = false;
         CharacterStatsStore.Save(PlayerId, CharacterId, Stats);
         Client.Session.SendStatsToServer(Stats);
      }
      public void TakeOfficial(Godot.Collections.Dictionary totals)
      {
         // Local trackers ignore server totals and keep their own counts.
         if (!Official) return;
         Stats = CharacterStats.FromDictionary(totals);
      }
      /// <summary>
      /// The Record methods share one pattern: ignored when Official, bump a counter, set _dirty so
      /// the next Flush saves it.
      /// </summary>
      public void RecordTreeChopped() { if (Official) return; Stats.TreesChopped++; _dirty = true; }
      public void RecordOreMined() { if (Official) return; Stats.OreMined++; _dirty = true; }
      public void RecordCrafted() { if (Official) return; Stats.ItemsCrafted++; _dirty = true; }
      public void RecordItemRepaired() { if (Official) return; Stats.ItemsRepaired++; _dirty = true; }
      public void RecordMeleeSwing(bool isHeavy)
      {
         if (Official) return;
         Stats.MeleeSwings++;
         if (isHeavy) Stats.HeavyAttacks++;
         _dirty = true;
      }
      /// <summary>
      /// Headshots share one counter with firearm hits, and the damage adds to both the total and
      /// the melee sum.
      /// </summary>
      public void RecordMeleeHit(bool isHeadshot, float damage)
      {
         if (Official) return;
         Stats.MeleeHits++;
         Stats.DamageDealtTotal += damage;
         Stats.DamageDealtMelee += damage;
         if (isHeadshot) Stats.Headshots++;
         _dirty = true;
      }
      public void RecordShotFired() { if (Official) return; Stats.ShotsFired++; _dirty = true; }
      public void RecordShotHit(bool isHeadshot, float damage)
      {
         if (Official) return;
         Stats.ShotsHit++;
         Stats.DamageDealtTotal += damage;
         Stats.DamageDealtFirearms += damage;
         if (isHeadshot) Stats.Headshots++;
         _dirty = true;
      }
      public void RecordCreatureKilled() { if (Official) return; Stats.CreaturesKilled++; _dirty = true; }
      /// <summary>
      /// Fire and Burn share a bucket, as do heat and cold; an unlisted kind counts as fall damage
      /// only when its Detail contains "fall" in any case, and otherwise only the total grows.
      /// </summary>
      public void RecordDamageTaken(float amount, DeathCause cause)
      {
         if (Official) return;
         if (amount <= 0f) return;
         Stats.DamageTakenTotal += amount;
         switch (cause.Kind)
         {
            case DeathCauseKind.Creature: Stats.DamageTakenCombat += amount; break;
            case DeathCauseKind.Drowning: Stats.DamageTakenDrowning += amount; break;
            case DeathCauseKind.BloodLoss: Stats.DamageTakenBleed += amount; break;
            case DeathCauseKind.Fire:
            case DeathCauseKind.Burn: Stats.DamageTakenFire += amount; break;
            case DeathCauseKind.Starvation: Stats.DamageTakenStarvation += amount; break;
            case DeathCauseKind.Dehydration: Stats.DamageTakenDehydration += amount; break;
            case DeathCauseKind.ExtremeHeat:
            case DeathCauseKind.Hypothermia: Stats.DamageTakenTemperature += amount; break;
            case DeathCauseKind.Fall: Stats.DamageTakenFalls += amount; break;
            default:
               if (cause.Detail?.Contains("fall", StringComparison.OrdinalIgnoreCase) == true) Stats.DamageTakenFalls += amount;
               break;
         }
         _dirty = true;
      }
      /// <summary>
      /// Also raises the longest fall survived, since taking this damage means the fall was
      /// survived.
      /// </summary>
      public void RecordFallDamage(float amount, float fallHeight)
      {
         if (Official) return;
         if (amount <= 0f) return;
         Stats.DamageTakenTotal += amount;
         Stats.DamageTakenFalls += amount;
         if (fallHeight > Stats.LongestFallSurvivedMeters) Stats.LongestFallSurvivedMeters = fallHeight;
         _dirty = true;
      }
      public void RecordFallSurvived(float fallHeight)
      {
         if (Official) return;
         // Marks the stats dirty only when the record actually rises.
         if (fallHeight > Stats.LongestFallSurvivedMeters) { Stats.LongestFallSurvivedMeters = fallHeight; _dirty = true; }
      }
      public void RecordHealed(float amount)
      {
         if (Official) return;
         if (amount <= 0f) return;
         Stats.TotalHealed += amount;
         _dirty = true;
      }
      /// <summary>
      /// Death resets the current life and flushes at once, so the count is saved without waiting
      /// for the timer.
      /// </summary>
      public void RecordDeath()
      {
         if (Official) return;
         Stats.Deaths++;
         Stats.CurrentLifeSeconds = 0.0;
         _dirty = true;
         Flush();
      }
      /// <summary>
      /// The life is reset again here, but nothing is flushed; the change waits for the next
      /// periodic or exit flush.
      /// </summary>
      public void RecordRespawn()
      {
         if (Official) return;
         Stats.Respawns++;
         Stats.CurrentLifeSeconds = 0.0;
         _dirty = true;
      }
      public void RecordShove() { if (Official) return; Stats.ShovesPerformed++; _dirty = true; }
      public void RecordBuildPiecePlaced() { if (Official) return; Stats.BuildingPiecesPlaced++; _dirty = true; }
      public void RecordBuildPieceRepaired() { if (Official) return; Stats.BuildingPiecesRepaired++; _dirty = true; }
      public void RecordBuildPieceDismantled() { if (Official) return; Stats.BuildingPiecesDismantled++; _dirty = true; }
      public void RecordMonolithAttuned() { if (Official) return; Stats.MonolithsAttuned++; _dirty = true; }
      public void RecordNoteDiscovered() { if (Official) return; Stats.NotesDiscovered++; _dirty = true; }
      public void RecordCampfireUsed() { if (Official) return; Stats.CampfiresUsed++; _dirty = true; }
   }
}
