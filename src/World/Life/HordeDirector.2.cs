/*
 * Drives zombie spawning from the time-of-day cycle, acting only on the session authority.
 * Phase-change events post a chat line and either spawn scouts at dusk, arm a short wave timer at
 * night or midnight, or raise each player's sanity at dawn. While the phase is Night or Midnight,
 * _PhysicsProcess counts the timer down, spawns a siege wave when it expires and rearms it with
 * the current phase's interval. Every spawn site is a random point in a ring around a player,
 * snapped to terrain height by FindValidGround.
 */
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Net;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Time;

namespace Zalteno.Core.World.Life
{
    public sealed partial class HordeDirector : Node
    {
        public const string NodeName = "HordeDirector";
        public const float NightWaveInterval = 45f;
        public const float MidnightWaveInterval = 30f;
        public const float MinSpawnDistance = 35f;
        public const float MaxSpawnDistance = 55f;

        public required GameSession Session { get; init; }
        
        /// <summary>
        /// Counted down only while the authority is running during Night or Midnight. It starts at
        /// 0, so without a phase event the first such tick spawns a wave at once.
        /// </summary>
        private float _waveTimer;
        private readonly RandomNumberGenerator _rng = new RandomNumberGenerator();

        public bool IsAuthority => this.Session.IsAuthority;

        public override void _Ready()
        {
            _rng.Randomize();
            
            var tm = TimeManager.Instance;
            if (tm != null)
            {
                // The handler is attached only if a TimeManager exists at this point. Without one,
                // no phase events arrive, though waves can still spawn in _PhysicsProcess.
                tm.OnTimePhaseChanged += this.HandlePhaseChanged;
            }
        }

        public override void _ExitTree()
        {
            var tm = TimeManager.Instance;
            if (tm != null)
            {
                // Detaches the same handler so a freed director no longer receives phase events.
                tm.OnTimePhaseChanged -= this.HandlePhaseChanged;
            }
        }

        public override void _PhysicsProcess(double delta)
        {
            // While any of these conditions holds, the timer stays frozen rather than running
            // down.
            if (!this.IsAuthority || this.Session.Runtime == null || this.Session.State != GameSession.SessionState.Running)
            {
                return;
            }

            var tm = TimeManager.Instance;
            if (tm == null)
            {
                return;
            }

            TimePhase phase = tm.CurrentPhase;
            if (phase == TimePhase.Midnight || phase == TimePhase.Night)
            {
                _waveTimer -= (float)delta;
                if (_waveTimer <= 0f)
                {
                    SpawnSiegeWave();
                    // The interval is chosen by the phase as it stands after the spawn: every 30
                    // seconds at midnight, every 45 at night.
                    _waveTimer = tm.CurrentPhase == TimePhase.Midnight ? MidnightWaveInterval : NightWaveInterval;
                }
            }
        }

        private void HandlePhaseChanged(TimePhase phase)
        {
            if (!this.IsAuthority)
            {
                return;
            }

            switch (phase)
            {
                case TimePhase.Dusk:
                    this.Session.SendChat("Dusk approaches. The fog thickens. Scouts spotted...");
                    SpawnDuskScouts();
                    break;
                case TimePhase.Night:
                    this.Session.SendChat("Night has fallen. The siege begins.");
                    _waveTimer = 4f; // Quick delay for first wave at night
                    break;
                case TimePhase.Midnight:
                    this.Session.SendChat("Midnight. The mist is teeming.");
                    _waveTimer = 2f; // Immediate wave at midnight
                    break;
                case TimePhase.Dawn:
                    this.Session.SendChat("The sun rises. The undead grow weak and sluggish. Surviving players gain a sanity boost.");
                    RewardSurvivingPlayers();
                    break;
            }
        }

        public void SpawnDuskScouts()
        {
            var field = AnimalField.Current;
            if (field == null)
            {
                return;
            }

            foreach (var child in this.Session.PlayersRoot.GetChildren())
            {
                if (child is not CharacterBody3D player)
                {
                    continue;
                }
                // Spawn 1-2 scouts far from player
                int scouts = _rng.RandiRange(1, 2);
                for (int i = 0; i < scouts; i++)
                {
                    if (FindSpawnSpot(player.GlobalPosition, out Vector3 spot))
                    {
                        // Scouts face a random direction.
                        field.ServerSpawn("zombie", spot, _rng.RandfRange(0f, Mathf.Tau));
                    }
                }
            }
        }

        public void SpawnSiegeWave()
        {
            var field = AnimalField.Current;
            if (field == null)
            {
                return;
            }

            // Falls back to day 1 when no TimeManager exists.
            int day = TimeManager.Instance?.DayOfYear ?? 1;
            // Integer division sets the group size per player. Day 1 gives 2, day 9 gives 5, and
            // from day 15 on the size stays capped at 7.
            int baseGroup = Mathf.Clamp(2 + day / 3, 2, 7);

            foreach (var child in this.Session.PlayersRoot.GetChildren())
            {
                if (child is not CharacterBody3D player)
                {
                    continue;
                }

                // All of one player's wave comes from a single bearing, spread 0.4 radians either
                // side, so it arrives as a group.
                float offset = _rng.RandfRange(0f, Mathf.Tau);
                Vector3 center = player.GlobalPosition;

                for (int i = 0; i < baseGroup; i++)
                {
                    float angle = offset + _rng.RandfRange(-0.4f, 0.4f);
                    float radius = _rng.RandfRange(MinSpawnDistance, MaxSpawnDistance);

                    Vector3 candidate = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                    // Each wave member gets a single placement attempt, unlike scouts, so bad
                    // ground shrinks the wave.
                    if (FindValidGround(candidate, out Vector3 spot))
                    {
                        // Yaw is derived from the horizontal offset between the spawn spot and the
                        // player's position.
                        float yaw = Mathf.Atan2(center.X - spot.X, center.Z - spot.Z);
                        field.ServerSpawn("zombie", spot, yaw);
                    }
                }
            }
        }

        private void RewardSurvivingPlayers()
        {
            foreach (var child in this.Session.PlayersRoot.GetChildren())
            {
                if (child is CharacterBody3D player)
                {
                    var vitals = player.GetNodeOrNull<PlayerVitals>("Vitals");
                    // Player nodes without a Vitals child are skipped.
                    vitals?.AdjustSanity(25f);
                }
            }
        }

        private bool FindSpawnSpot(Vector3 centre, out Vector3 spot)
        {
            // Up to 8 random points in the 35 to 55 ring around the player are tried. The first
            // point with valid ground wins.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                float angle = _rng.RandfRange(0f, Mathf.Tau);
                float radius = _rng.RandfRange(MinSpawnDistance, MaxSpawnDistance);
                Vector3 candidate = centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                if (FindValidGround(candidate, out spot))
                {
                    return true;
                }
            }
            spot = Vector3.Zero;
            return false;
        }

        private bool FindValidGround(Vector3 candidate, out Vector3 spot)
        {
            spot = Vector3.Zero;
            var runtime = this.Session.Runtime;
            if (runtime == null)
            {
                return false;
            }

            float ground = runtime.HeightAt(candidate.X, candidate.Z);
            // Terrain heights below 1 are rejected as spawn ground.
            if (ground < 1f)
            {
                return false;
            }

            // The spawn is placed on the terrain surface at the candidate's horizontal position.
            spot = new Vector3(candidate.X, ground, candidate.Z);
            return true;
        }
    }
}
