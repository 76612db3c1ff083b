using Godot;

namespace Zalteno.Core.World.Life
{
    /// <summary>
    /// Mutable state of one living animal. Its identity, kind, home and herd are fixed at creation,
    /// and everything else is rewritten as it moves, senses and takes damage.
    /// </summary>
    public sealed class AnimalRecord
    {
        public required AnimalId Id { get; init; }

        public required AnimalSpecies Species { get; init; }

        public required Vector3 Home { get; init; }

        public required int Herd { get; init; }

        public Vector3 Position;

        public float Yaw;

        /// <summary>Where it wants to be. Its body eases there.</summary>
        public Vector3 Desired;

        public float Speed;

        public float Health;

        public AnimalState State;

        public Quarry Target = Quarry.None;

        public float StateTimer;

        public Vector3 Goal;

        /// <summary>How alert it is, 0 - 1.</summary>
        public float Awareness;

        /// <summary>Where it last knew its target to be.</summary>
        public Vector3 LastKnown;

        public Vector3 LastKnownVelocity;

        /// <summary>
        /// Starts at float.MaxValue, so a new animal counts as never having sensed anything rather
        /// than as having sensed something just now.
        /// </summary>
        public float SinceSensed = float.MaxValue;

        public float Fatigue;

        public Sense LastSense;

        public bool SeesTarget;

        /// <summary>How long until it next takes a proper look.</summary>
        public float SenseTimer;

        public float SenseElapsed;

        /// <summary>
        /// The last clocked moment it listened. Both clocks are compared against
        /// themselves and both are monotonic, so their different starting points
        /// do not matter.
        /// </summary>
        public long HeardUpTo;

        /// <summary>Counts down while it has a full belly.</summary>
        public float SatedTimer;

        public float AttackTimer;

        /// <summary>
        /// Set from Time.GetTicksMsec() in ApplyDamage. Zero until it dies.
        /// </summary>
        public ulong DiedAtMs;

        /// <summary>Where the last thing that killed it touched it. The body carries it as well — this is for the corpse that has been despawned.</summary>
        public Vector3 DeathImpactPoint;

        public Vector3 DeathImpactVelocity;

        public ulong TickedAtMs;

        public Vector3 FleeHeading;

        public bool Searching;


        /// <summary>What the scripted animals are given. Its decision is mind.js's, so every one before it is taken.</summary>
        public const int ScriptedIndexBase = 128;

        /// <summary>
        /// Never walks off. Once this far from home it has to come home. Pursuit is exempt — a wolf chasing you should end up where you end up.
        /// </summary>
        public const float StrayDistance = 32f;

        public Animal? Body;

        public Vector3 ShoveVelocity;

        public float ShoveLift;

        /// <summary>How long the creature loses its head for.</summary>
        public float StaggerTimer;

        public Vector3 SightMemoFrom, SightMemoTo;

        /// <summary>
        /// The last sight check is cached by the two end points and the target it was made against.
        /// SightMemoUses counts how many times that answer has been reused.
        /// </summary>
        public Quarry SightMemoWho = Quarry.None;
        public bool SightMemoClear;
        public int SightMemoUses;

        /// <summary>
        /// True while any stagger time is left. Shove only ever raises the timer, never lowers it.
        /// </summary>
        public bool IsStaggered => StaggerTimer > 0f;

        /// <summary>
        /// It was bumped. How much of that it is allowed to keep is decided once, where the species is known — see Knockback.Take.
        /// </summary>
        public void Shove(Vector3 impulse)
        {
            // Only the horizontal part is kept as sliding velocity. The vertical part becomes
            // lift.
            Vector3 push = new(impulse.X, 0f, impulse.Z);
            // A bump with almost no sideways push and no upward push is ignored. A bump that only
            // lifts still counts.
            if (push.LengthSquared() < 0.0001f && impulse.Y <= 0f)
                return;

            // The horizontal push replaces the previous one rather than adding to it.
            ShoveVelocity = push;
            // The longest lift wins. Two blows landing close together
            // do not cancel one another out.
            ShoveLift = Mathf.Max(ShoveLift, impulse.Y);
            // A harder push staggers it for longer, but a weak blow never shortens a stagger that
            // is already running.
            StaggerTimer = Mathf.Max(StaggerTimer, Knockback.StaggerFor(push.Length()));
        }

        /// <summary>Hunted by a mind.js script rather than by the simulation's own rules.</summary>
        public bool IsScripted => Id.Index >= ScriptedIndexBase;

        /// <summary>
        /// The body may have been freed or taken out of the scene tree while this record lives on,
        /// so all three checks are needed.
        /// </summary>
        public bool IsActive => Body != null && GodotObject.IsInstanceValid(Body) && Body.IsInsideTree();

        public bool IsDead => State == AnimalState.Dead;

        /// <summary>Alive, unhurt, and still where it was born. The one animal it is safe to put away for a while.</summary>
        public bool IsPristine
            => !IsDead && Health >= Species.MaxHealth && Position.DistanceSquaredTo(Home) <= 1024f;

        /// <returns>True the blow that killed it.</returns>
        public bool ApplyDamage(float amount)
        {
            // A dead animal takes no further damage, and only the first lethal blow reports true.
            if (IsDead)
                return false;

            Health -= amount;
            if (Health > 0f)
                return false;

            // Health is clamped at zero so overkill does not leave it negative.
            Health = 0f;
            State = AnimalState.Dead;
            Speed = 0f;
            // Movement is cleared so the corpse stops where it fell.
            Desired = Vector3.Zero;
            DiedAtMs = Time.GetTicksMsec();
            return true;
        }
    }
}
