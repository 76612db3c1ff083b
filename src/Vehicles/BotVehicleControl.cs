/*
 * Holds inputs a bot's behaviour sets directly, read by a vehicle through IVehicleControlSource
 * like any other source; Stop resets them all at once to a braked state.
 */
namespace Zalteno.Core.Vehicles
{
    /// <summary>Control intents set directly by a bot's behaviour.</summary>
    public sealed class BotVehicleControl : IVehicleControlSource
    {
        public float Throttle { get; set; }
        public float Brake { get; set; }
        public float Steer { get; set; }
        public bool Handbrake { get; set; }
        public float PitchRate { get; set; }
        public float RollRate { get; set; }
        public float YawRate { get; set; }
        public float Collective { get; set; }
        public bool Boost { get; set; }
        public bool FlapsDown { get; set; }
        public bool Airbrake { get; set; }

        /// <summary>Releases all inputs and brakes fully.</summary>
        public void Stop(bool handbrake = true, bool keepEngineOn = true)
        {
            Throttle = 0f;
            Brake = 1f;
            Steer = 0f;
            Handbrake = handbrake;
            WantEngineOn = keepEngineOn;
            PitchRate = 0f;
            RollRate = 0f;
            YawRate = 0f;
            Collective = 0f;
            Boost = false;
            // Unlike the interface's released default, flaps go down on stop.
            FlapsDown = true;
            // Airbrake follows the handbrake argument, so Stop(false) leaves both off.
            Airbrake = handbrake;
        }

        /// <summary>
        /// Starts on, so a new bot's engine runs until told otherwise.
        /// </summary>
        public bool WantEngineOn { get; set; } = true;
    }
}
