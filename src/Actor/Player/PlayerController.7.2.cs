/*
 * Declares Godot signals for death and revival, plus enums for facing, hold phase and movement
 * medium, on this CharacterBody3D.
 */
namespace Zalteno.Core.Actor.Player
{
    using Godot;

    public partial class PlayerController : CharacterBody3D
    {
        /// <summary>
        /// Godot strips the EventHandler suffix, so this signal is emitted and connected as
        /// "PlayerDied".
        /// </summary>
        [Signal] public delegate void PlayerDiedEventHandler();
        [Signal] public delegate void PlayerRevivedEventHandler();

        public enum FacingMode
        {
            Strafe,
            FaceMovement
        }

        private enum HoldPhase { None, Pending, Charging }

        public enum MovementMedium
        {
            Ground,
            Air,
            Water,
            Fly
        }
    }
}
