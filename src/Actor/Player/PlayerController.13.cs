using Zalteno.Core.Actor.Animals;
using Zalteno.Core.Actor.Controller;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Equipment.GunFx;
using Zalteno.Core.Actor.Structure;
using Zalteno.Core.Actor.Town;
using Zalteno.Core.Actor.Tutorial;
using Zalteno.Core.Blocks;
using Zalteno.Core.Glyphs;
using Zalteno.Core.Inventory;
using Zalteno.Core.Items;
using Zalteno.Core.Levels;
using Zalteno.Core.Magic;
using Zalteno.Core.Mining;
using Zalteno.Core.Settings;
using Zalteno.Core.Survival;
using Godot;
using Godot.Collections;
using HumanBody3D.Bodies;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController : CharacterBody3D
{
    public readonly record struct ImpactRecord(Vector3 At, Vector3 Normal, Impact Impact);

    /// <summary>
    /// A class, so stepping a pellet updates it in place rather than a copy.
    /// </summary>
    sealed class Bullet
    {
        /// <summary>
        /// Required: every pellet must be built with these set in its initializer.
        /// </summary>
        public required Vector3 Origin; public required Vector3 Position; public required Vector3 Velocity;
        public required FirearmSpec Gun; public required float Damage; public required float Knockback;
        public float Flown;

        /// <summary>
        /// Foliage glances so far, starting at zero.
        /// </summary>
        public int Rustled;
    }
}
