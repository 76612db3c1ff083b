/*
 * Holds per-bullet state for the player controller: start point, current position, velocity,
 * firing gun, damage and knockback.
 */
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Items;
using Godot;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController : CharacterBody3D
{

    sealed class Bullet
    {
        public required Vector3 Origin; public required Vector3 Position; public required Vector3 Velocity;
        public required FirearmSpec Gun; public required float Damage; public required float Knockback;
        /// <summary>
        /// Not required, so Flown and Rustled start at zero unless set.
        /// </summary>
        public float Flown;

        public int Rustled;
    }
}
