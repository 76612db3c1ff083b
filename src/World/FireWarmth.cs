using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Steering;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.World;

/// <summary>
/// Single source of truth for fire-warmth perception: every fire source joins [Group] and this
/// registry once, and all readers (contact hazard, nearby flames, warmth and light) walk the same list.
/// Two channels: WARMTH is short-reach and skips the body's own fires and torches; LIGHT reaches
/// further and counts every live fire.
/// </summary>
public static class FireWarmth
{
    public const string Group = "screenfx_fire";
    /// The default warmth reach for a fire that does not declare its own (see [ISource]).
    public const float WarmthReach = 6f;

    /// Physical body contact with a flame.
    public const float FireContactRadius = 0.85f;
    public const float FireContactHeight = 1.6f;

    /// <summary>
    /// One list shared by every reader for the whole process. Freed fires that never called Leave
    /// are pruned by ContactAtPosition and Around, never by FlamesNear.
    /// </summary>
    static readonly List<Node3D> Fires = [];

    public static void Join(Node3D fire)
    {
        fire.AddToGroup(Interned.Name(Group));
        // Keeps Join idempotent. List.Remove drops only the first match, so a duplicate entry
        // would outlive Leave.
        if (!Fires.Contains(fire))
        {
            Fires.Add(fire);
        }
    }

    public static void Leave(Node3D fire) => Fires.Remove(fire);

    /// <summary>
    /// Linear falloff from the flame centre, scaled by strength. Example: radius 0.85, feet 0.425
    /// away and strength 0.8 give (1 - 0.5) × 0.8 = 0.4. The result is zero when the radius is not
    /// positive, when the feet are more than FireContactHeight above or below, or when strength is
    /// under 0.15.
    /// </summary>
    public static float ContactAt(Vector3 feet, Vector3 fire, float contactRadius, float strength)
    {
        float dx = feet.X - fire.X;
        float dz = feet.Z - fire.Z;
        float horizontal = new Vector2(dx, dz).Length();
        float vertical = Mathf.Abs(feet.Y - fire.Y);
        if (contactRadius <= 0f ||
            horizontal > contactRadius ||
            vertical > FireContactHeight ||
            strength < 0.15f)
        {
            return 0f;
        }
        return (1f - horizontal / contactRadius) * strength;
    }

    /// Actor-safety reader: geometric fire contact, not room-bounded warmth. Torches are
    /// excluded, as is any fire under excludeAncestor.
    public static float ContactAtPosition(Vector3 feet, float extraRadius = 0f, Node3D excludeAncestor = null)
    {
        // Single pass over the fires: the strongest contact term wins. Invalid fires are pruned.
        float strongest = 0f;
        // A negative extraRadius never shrinks the contact radius.
        float spread = Mathf.Max(extraRadius, 0f);
        // Walks backward so that RemoveAt does not skip the next fire.
        for (int i = Fires.Count - 1; i >= 0; i--)
        {
            Node3D fire = Fires[i];
            if (!GodotObject.IsInstanceValid(fire))
            {
                Fires.RemoveAt(i);
                continue;
            }
            if (!fire.IsInsideTree() ||
                (excludeAncestor != null && (excludeAncestor == fire || excludeAncestor.IsAncestorOf(fire))) ||
                fire is TorchFlame)                                 // party light ≠ hazard
            {
                continue;
            }
            // A campfire's own scale is checked before ISource. Any other fire counts at full
            // strength.
            float strength = fire is CampfireFire campfire
                ? campfire.LiveWarmthScale
                : fire is ISource warmthSource ? warmthSource.LiveWarmthScale : 1f;
            if (strength < 0.15f)
            {
                continue;
            }
            float contactRadius = (fire is ISource source ? source.ContactRadius : FireContactRadius) + spread;
            strongest = Mathf.Max(strongest, ContactAt(
                feet, fire.GlobalPosition, contactRadius, strength));
        }
        return strongest;
    }

    /// Hazard-assessment population: every live flame within reach of a spot. Torches are
    /// excluded (party light ≠ hazard, same rule as the contact reader); the caller passes
    /// explicitly which fire (and its children) to skip.
    public static void FlamesNear(Vector3 at, float radius, List<HazardSpot> into, Node3D exclude = null)
    {
        for (int i = Fires.Count - 1; i >= 0; i--)
        {
            Node3D fire = Fires[i];
            if (!GodotObject.IsInstanceValid(fire) || !fire.IsInsideTree() ||
                fire is TorchFlame ||
                (exclude != null && (exclude == fire || exclude.IsAncestorOf(fire))))
            {
                continue;
            }
            float strength = fire is CampfireFire burning
                ? burning.LiveWarmthScale
                : fire is ISource warmthSource ? warmthSource.LiveWarmthScale : 1f;
            if (strength < 0.15f)
            {
                continue;
            }
            Vector3 p = fire.GlobalPosition;
            // Only flames within 2.6 of height count. Comparing squared lengths avoids a square
            // root.
            if (Mathf.Abs(p.Y - at.Y) <= 2.6f &&
                new Vector2(p.X - at.X, p.Z - at.Z).LengthSquared() <= radius * radius)
            {
                into.Add(new HazardSpot(p, fire is ISource source ? source.ContactRadius : FireContactRadius));
            }
        }
    }

    /// What one body feels from the live fires: WARMTH (hot at the flame, fading with distance)
    /// and LIGHT, the flame's glow.
    /// <param name="HoldingFire">true when the body carries at least one of the fires.</param>
    public readonly record struct Reading(float Warmth, float Light, bool HoldingFire,
        bool InFire = false, float FireContact = 0f);

    /// Light counts every live fire; warmth and contact count only fires that are neither
    /// the body's own nor torches.
    public static Reading Around(Node3D body)
    {
        if (!body.IsInsideTree())
        {
            return default;
        }
        float warmth = 0f;
        float light = 0f;
        bool holding = false, itselfFire = false;
        float fireContact = 0f;
        // Warmth and light are measured one unit above the body's origin, and contact at its feet.
        Vector3 at = body.GlobalPosition + Vector3.Up;
        Vector3 feet = body.GlobalPosition;
        for (int i = Fires.Count - 1; i >= 0; i--)
        {
            Node3D fire = Fires[i];
            if (!GodotObject.IsInstanceValid(fire))
            {
                Fires.RemoveAt(i);
                continue;
            }
            // No phantom heat from a detached or hidden fire.
            if (!fire.IsInsideTree() || !fire.IsVisibleInTree())
            {
                continue;
            }
            bool isTorch = fire is TorchFlame;
            // A fire under the body is the body's own.
            bool own = body.IsAncestorOf(fire);
            // This is set before the brightness check, so carrying even a nearly dark fire counts
            // as holding.
            holding |= own;
            // The fire's own operating strength scales both channels.
            float strength = fire is CampfireFire campfire
                ? campfire.LiveWarmthScale
                : fire is ISource warmthSource
                    ? warmthSource.LiveWarmthScale
                    : fire is TorchFlame torch ? torch.LiveLightScale : 1f;
            // A fire that has gone nearly dark is no fire at all.
            if (strength <= 0.02f)
            {
                continue;
            }
            float distance = (float)fire.GlobalPosition.DistanceTo(at);
            // Light reach is 9 for a torch, 2.2 × an ISource's warmth reach (6 gives 13.2), and 16
            // otherwise. Example: a torch 4.5 away at strength 1 gives glow 0.5 and light 0.5^0.7
            // ≈ 0.62.
            float reach = isTorch ? 9f : (fire is ISource source ? source.WarmthReach * 2.2f : 16f);
            float glow = Mathf.Clamp(1f - distance / reach, 0f, 1f);
            light = Mathf.Max(light, Mathf.Pow(glow, 0.7f) * strength);
            // Warmth and contact: only a fire that is not the body's own and not a torch.
            if (!own && !isTorch)
            {
                float warmReach = fire is ISource reachSource ? reachSource.WarmthReach : WarmthReach;
                // Example: a fire 3 away with reach 6 and strength 1 gives warmth 0.5.
                float glowAtBody = Mathf.Clamp(1f - distance / warmReach, 0f, 1f) * strength;
                // The strongest single fire wins, as with light. Several fires never add up.
                warmth = Mathf.Max(warmth, glowAtBody);
                float contactRadius = fire is ISource contactSource
                    ? contactSource.ContactRadius
                    : FireContactRadius;
                float contact = ContactAt(feet, fire.GlobalPosition, contactRadius, strength);
                if (contact > 0f)
                {
                    // InFire is true whenever any counted fire gives nonzero contact.
                    itselfFire = true;
                    fireContact = Mathf.Max(fireContact, contact);
                }
            }
        }
        return new Reading(warmth, light, holding, itselfFire, fireContact);
    }

    /// A fire source that declares its own strength, warmth reach and contact radius.
    public interface ISource
    {
        float LiveWarmthScale { get; }
        float WarmthReach { get; }
        float ContactRadius { get; }
    }
}
