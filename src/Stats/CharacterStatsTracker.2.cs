/*
 * Tracks per-character gameplay statistics in two ways: by sampling the player body on each
 * physics tick, and through Record methods that other systems call for single events. _Ready loads
 * saved stats, seeds the previous position and seat, and sends the loaded stats to the server.
 * _PhysicsProcess derives distance, time, air and vehicle stats from the position change between
 * ticks. Changes set a dirty flag, and Flush saves and sends only while that flag is set. Flush
 * runs on a timer of counted physics time, on death, on a window close request and on leaving the
 * tree.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Stats
{
    public sealed partial class CharacterStatsTracker : Node
    {
        public const string NodeName = "CharacterStatsTracker";
        
        /// <summary>
        /// Set in _Ready and cleared in _ExitTree only while it still points at this instance, so
        /// an older tracker leaving the tree does not clear a newer one.
        /// </summary>
        public static CharacterStatsTracker? Current { get; private set; }
        
        public required string PlayerId { get; init; }
        public required string CharacterId { get; init; }
        public required PlayerController Body { get; init; }
        public required GameClient Client { get; init; }
        
        /// <summary>
        /// Replaced by the loaded stats in _Ready; the initial empty object keeps the property
        /// non-null until then.
        /// </summary>
        public CharacterStats Stats { get; private set; } = new();
        
        private Vector3 _prevPosition;
        private bool _hasPrevPosition;
        
        /// <summary>
        /// Seat occupied on the previous counted tick; comparing it with the current seat detects
        /// entering, switching or leaving a seat.
        /// </summary>
        private Vehicle.Seat? _prevSeat;
        
        /// <summary>
        /// Length in seconds of the airborne stretch in progress; it is compared with the longest
        /// stretch on landing.
        /// </summary>
        private double _airTimeCurrent;
        
        /// <summary>
        /// Foot distance left over below one whole step, kept between ticks.
        /// </summary>
        private float _stepDistanceCarry;
        
        /// <summary>
        /// Seconds of counted physics time since the last auto-save.
        /// </summary>
        private double _saveTimer;
        private bool _dirty;
        private const double AutoSaveInterval = 30.0;
        
        /// <summary>
        /// A single-tick move longer than this is treated as a teleport: the position resyncs and
        /// that tick records nothing, not even time.
        /// </summary>
        private const float TeleportDistanceThreshold = 100.0f;

        public override void _Ready()
        {
            Current = this;
            
            Stats = CharacterStatsStore.Load(PlayerId, CharacterId);
            
            _prevPosition = Body.GlobalPosition;
            _hasPrevPosition = true;
            _prevSeat = Body.CurrentSeat;
            
            // The server receives the loaded values once here, before any change; all later sends
            // happen in Flush.
            Client.Session.SendStatsToServer(Stats);
        }

        public override void _ExitTree()
        {
            if (ReferenceEquals(Current, this))
                Current = null;
            
            // Writes only if something changed since the last flush.
            Flush();
        }

        public override void _Notification(int what)
        {
            // A window close request flushes changes made since the last auto-save.
            if (what == NotificationWMCloseRequest)
            {
                Flush();
            }
        }

        public override void _PhysicsProcess(double delta)
        {
            float dt = (float)delta;
            // Skipping non-positive deltas also keeps the speed division further down from
            // dividing by zero.
            if (dt <= 0f || !GodotObject.IsInstanceValid(Body)) return;

            Vector3 currentPos = Body.GlobalPosition;
            if (!_hasPrevPosition)
            {
                _prevPosition = currentPos;
                _hasPrevPosition = true;
                return;
            }

            // Straight-line distance between ticks, vertical movement included; every distance
            // stat below is built from it.
            float distMoved = _prevPosition.DistanceTo(currentPos);
            // Example: a 150 m jump in one tick resyncs the position and returns, so that tick
            // adds no play time, no distance and nothing to the save timer.
            if (distMoved > TeleportDistanceThreshold)
            {
                _prevPosition = currentPos;
                return;
            }
            _prevPosition = currentPos;
            
            // Play time always grows on a counted tick, so each such tick marks the stats dirty.
            _dirty = true;
            
            Stats.PlayTimeSeconds += dt;
            Stats.CurrentLifeSeconds += dt;
            // The longest life is raised while the player is alive, so it stays current even
            // before any death.
            if (Stats.CurrentLifeSeconds > Stats.LongestLifeSeconds)
                Stats.LongestLifeSeconds = Stats.CurrentLifeSeconds;
                
            Vehicle.Seat? currentSeat = Body.CurrentSeat;
            // Entering or switching seats counts one trip for the new vehicle's spec; leaving a
            // seat gives a null spec, so no trip is recorded, but the stored seat is still
            // updated.
            if (currentSeat != _prevSeat)
            {
                VehicleSpec? newSpec = currentSeat?.Vehicle?.Record?.Spec;
                if (newSpec != null)
                    Stats.RecordVehicleTrip(newSpec.Id);
                _prevSeat = currentSeat;
            }
            
            // While seated, distance goes to per-vehicle and total distance only, and the time
            // goes to vehicle time. An airborne stretch that ends in a seat is dropped without
            // being compared with the longest.
            VehicleSpec? spec = currentSeat?.Vehicle?.Record?.Spec;
            if (spec != null)
            {
                // Moves of 0.001 m or less are ignored as jitter for distance, while time still
                // accrues.
                if (distMoved > 0.001f)
                {
                    Stats.AddVehicleDistance(spec.Id, distMoved, currentSeat!.IsHelm);
                    Stats.DistanceTotalMeters += distMoved;
                }
                Stats.AddVehicleTime(spec.Id, dt, currentSeat!.IsHelm);
                _airTimeCurrent = 0.0;
            }
            else
            {
                // Checks run in this order: water, then wading, then air, then foot. A body in the
                // water medium therefore counts as swimming even if it is also wading.
                PlayerController.MovementMedium med = Body.Medium;
                
                if (distMoved > 0.001f)
                {
                    Stats.DistanceTotalMeters += distMoved;
                    
                    if (med == PlayerController.MovementMedium.Water)
                    {
                        Stats.DistanceSwimMeters += distMoved;
                    }
                    else if (Body.IsWading)
                    {
                        Stats.DistanceWadeMeters += distMoved;
                    }
                    else if (med == PlayerController.MovementMedium.Air)
                    {
                        Stats.DistanceAirMeters += distMoved;
                    }
                    else
                    {
                        Stats.DistanceFootMeters += distMoved;
                        // Steps assume 0.75 m per step and leftover distance carries to later
                        // ticks, e.g. 2.0 m gives 2 steps and keeps 0.5 m.
                        _stepDistanceCarry += distMoved;
                        long steps = (long)(_stepDistanceCarry / 0.75f);
                        if (steps > 0)
                        {
                            Stats.StepsCount += steps;
                            _stepDistanceCarry -= steps * 0.75f;
                        }
                        
                        // Crouching takes precedence over sprinting; other foot movement is split
                        // into jog or walk by the measured speed.
                        if (Body.IsCrouching)
                            Stats.DistanceCrouchMeters += distMoved;
                        else if (Body.IsSprinting)
                            Stats.DistanceSprintMeters += distMoved;
                        else
                        {
                            float realSpeed = distMoved / dt;
                            // Example: with WalkSpeed 4 and dt 0.1, a move of 0.5 m gives 5 m/s,
                            // above 4.5, so it counts as jog; a move of 0.4 m gives 4 m/s, so it
                            // counts as walk.
                            if (realSpeed > Body.WalkSpeed + 0.5f)
                                Stats.DistanceJogMeters += distMoved;
                            else
                                Stats.DistanceWalkMeters += distMoved;
                        }
                    }
                }
                
                // A jump starts a fresh airborne stretch; a stretch still running is dropped
                // without being compared with the longest.
                if (Body.JumpedThisFrame)
                {
                    Stats.JumpsCount++;
                    _airTimeCurrent = 0.0;
                }
                
                if (med == PlayerController.MovementMedium.Air)
                {
                    _airTimeCurrent += dt;
                    Stats.AirTimeSeconds += dt;
                }
                else
                {
                    // On the first non-air tick the finished stretch is compared with the record
                    // and cleared. Example: 40 air ticks at 1/60 s give about 0.667 s.
                    if (_airTimeCurrent > 0.0)
                    {
                        if (_airTimeCurrent > Stats.LongestAirTimeSeconds)
                            Stats.LongestAirTimeSeconds = _airTimeCurrent;
                        _airTimeCurrent = 0.0;
                    }
                    
                    // Ground time goes to swim time in water and to foot time otherwise, including
                    // wading. Crouch time is a subset of foot time.
                    if (med == PlayerController.MovementMedium.Water)
                    {
                        Stats.TimeSwimmingSeconds += dt;
                    }
                    else
                    {
                        Stats.TimeOnFootSeconds += dt;
                        if (Body.IsCrouching)
                            Stats.TimeCrouchingSeconds += dt;
                    }
                }
            }
            
            // Only ticks that pass the earlier checks advance the timer, so skipped or teleport
            // ticks delay the auto-save.
            _saveTimer += dt;
            if (_saveTimer >= AutoSaveInterval)
            {
                _saveTimer = 0.0;
                Flush();
            }
        }

        public void Flush()
        {
            // With no changes since the last flush, nothing is written or sent.
            if (!_dirty) return;
            _dirty = false;
            CharacterStatsStore.Save(PlayerId, CharacterId, Stats);
            
            // The server receives the same stats object right after the local save.
            Client.Session.SendStatsToServer(Stats);
        }

        /// <summary>
        /// The Record methods below only change counters and mark the stats dirty; their values
        /// reach disk and the server at the next flush.
        /// </summary>
        public void RecordTreeChopped()
        {
            Stats.TreesChopped++;
            _dirty = true;
        }

        public void RecordOreMined()
        {
            Stats.OreMined++;
            _dirty = true;
        }

        public void RecordCrafted()
        {
            Stats.ItemsCrafted++;
            _dirty = true;
        }

        public void RecordItemRepaired()
        {
            Stats.ItemsRepaired++;
            _dirty = true;
        }
        
        /// <summary>
        /// A heavy swing counts both as a swing and as a heavy attack.
        /// </summary>
        public void RecordMeleeSwing(bool isHeavy)
        {
            Stats.MeleeSwings++;
            if (isHeavy) Stats.HeavyAttacks++;
            _dirty = true;
        }

        /// <summary>
        /// Damage adds to both the total and the melee figure; headshots share one counter with
        /// firearm hits.
        /// </summary>
        public void RecordMeleeHit(bool isHeadshot, float damage)
        {
            Stats.MeleeHits++;
            Stats.DamageDealtTotal += damage;
            Stats.DamageDealtMelee += damage;
            if (isHeadshot) Stats.Headshots++;
            _dirty = true;
        }

        public void RecordShotFired()
        {
            Stats.ShotsFired++;
            _dirty = true;
        }

        public void RecordShotHit(bool isHeadshot, float damage)
        {
            Stats.ShotsHit++;
            Stats.DamageDealtTotal += damage;
            Stats.DamageDealtFirearms += damage;
            if (isHeadshot) Stats.Headshots++;
            _dirty = true;
        }

        public void RecordCreatureKilled()
        {
            Stats.CreaturesKilled++;
            _dirty = true;
        }

        /// <summary>
        /// Non-positive amounts are ignored. Each amount adds to the total and to at most one
        /// category. Kinds that match no case count only in the total, unless the detail contains
        /// "fall" in any letter case.
        /// </summary>
        public void RecordDamageTaken(float amount, DeathCause cause)
        {
            if (amount <= 0f) return;
            Stats.DamageTakenTotal += amount;
            
            switch (cause.Kind)
            {
                case DeathCauseKind.Creature:
                    Stats.DamageTakenCombat += amount;
                    break;
                case DeathCauseKind.Drowning:
                    Stats.DamageTakenDrowning += amount;
                    break;
                case DeathCauseKind.BloodLoss:
                    Stats.DamageTakenBleed += amount;
                    break;
                case DeathCauseKind.Fire:
                case DeathCauseKind.Burn:
                    Stats.DamageTakenFire += amount;
                    break;
                case DeathCauseKind.Starvation:
                    Stats.DamageTakenStarvation += amount;
                    break;
                case DeathCauseKind.Dehydration:
                    Stats.DamageTakenDehydration += amount;
                    break;
                case DeathCauseKind.ExtremeHeat:
                case DeathCauseKind.Hypothermia:
                    Stats.DamageTakenTemperature += amount;
                    break;
                default:
                    if (cause.Detail != null && cause.Detail.Contains("fall", StringComparison.OrdinalIgnoreCase))
                        Stats.DamageTakenFalls += amount;
                    break;
            }
            _dirty = true;
        }

        /// <summary>
        /// The longest survived fall is updated only when the fall dealt positive damage; harmless
        /// falls never raise it.
        /// </summary>
        public void RecordFallDamage(float amount, float fallHeight)
        {
            if (amount <= 0f) return;
            Stats.DamageTakenTotal += amount;
            Stats.DamageTakenFalls += amount;
            
            if (fallHeight > Stats.LongestFallSurvivedMeters)
                Stats.LongestFallSurvivedMeters = fallHeight;
                
            _dirty = true;
        }

        public void RecordHealed(float amount)
        {
            if (amount <= 0f) return;
            Stats.TotalHealed += amount;
            _dirty = true;
        }

        /// <summary>
        /// Death resets the current life and flushes at once. The longest life was already kept up
        /// to date on each tick.
        /// </summary>
        public void RecordDeath()
        {
            Stats.Deaths++;
            Stats.CurrentLifeSeconds = 0.0;
            _dirty = true;
            Flush();
        }

        /// <summary>
        /// A respawn also resets the current life, but it waits for the next flush.
        /// </summary>
        public void RecordRespawn()
        {
            Stats.Respawns++;
            Stats.CurrentLifeSeconds = 0.0;
            _dirty = true;
        }

        public void RecordShove()
        {
            Stats.ShovesPerformed++;
            _dirty = true;
        }

        public void RecordBuildPiecePlaced()
        {
            Stats.BuildingPiecesPlaced++;
            _dirty = true;
        }

        public void RecordBuildPieceRepaired()
        {
            Stats.BuildingPiecesRepaired++;
            _dirty = true;
        }

        public void RecordBuildPieceDismantled()
        {
            Stats.BuildingPiecesDismantled++;
            _dirty = true;
        }

        public void RecordMonolithAttuned()
        {
            Stats.MonolithsAttuned++;
            _dirty = true;
        }

        public void RecordNoteDiscovered()
        {
            Stats.NotesDiscovered++;
            _dirty = true;
        }

        public void RecordCampfireUsed()
        {
            Stats.CampfiresUsed++;
            _dirty = true;
        }
    }
}
