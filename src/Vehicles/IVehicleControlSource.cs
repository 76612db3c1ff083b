namespace Zalteno.Core.Vehicles
{
    /// <summary>Who's driving — the keyboard or a bot's behaviour — as a set of intents, so a vehicle
    /// neither knows nor cares which.</summary>
    public interface IVehicleControlSource
    {
        /// <summary>
        /// These five driving intents have no default, so every source must implement them; a
        /// same-named class property replaces each flight default below.
        /// </summary>
        float Throttle { get; }
        float Brake { get; }
        float Steer { get; }
        bool Handbrake { get; }
        bool WantEngineOn { get; }

        // Flight demands. Anything that doesn't declare them reads as released.
        public float PitchRate => 0f;
        public float RollRate => 0f;
        public float YawRate => 0f;
        public float Collective => 0f;
        public bool Boost => false;
        public bool FlapsDown => false;
        public bool Airbrake => false;
    }
}
