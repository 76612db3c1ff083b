using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Stats;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Gen.Frontier;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController
{
    /// Shows a see-through ghost of the planned piece where it would be
    /// placed, tinted by whether it could stand there.
    private void UpdateBuildGhost()
    {
        ItemDefinition item = PlannedPiece;
        if (item is null)
        {
            if (_buildGhost is not null) _buildGhost.Visible = false;
            return;
        }

        if (_buildGhost is null)
        {
            _buildGhost = new Node3D { Name = "BuildGhost" };
            _ghostMaterial = new StandardMaterial3D
            {
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(0.5f, 0.85f, 1f, 0.35f),
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            };
            // A node cannot be added to the root while the tree is busy, so the add is deferred.
            // Until it lands, the check below returns early each frame.
            GetTree().Root.CallDeferred(Node.MethodName.AddChild, _buildGhost);
        }

        // Wait for the deferred add, so GlobalPosition is never set on a node outside the tree.
        if (!_buildGhost.IsInsideTree()) return;

        // Rebuild the shape only when the planned item changes. The mesh is not rebuilt every
        // frame.
        if (item.Id != _buildGhostItemId && _ghostMaterial is not null)
        {
            _buildGhostItemId = item.Id;
            // QueueFree takes the old shapes out at frame end, and the new ones are added at once.
            // For one frame both sets hang under the ghost.
            foreach (Node child in _buildGhost.GetChildren())
                child.QueueFree();
            // Every shape shares the one ghost material, so the tint set below recolours the whole
            // ghost.
            BuildShapes.Build(_buildGhost, BuildKinds.Of(item), item.WorldSize, _ghostMaterial);
        }

        if (!TryGetPlacementPoint(out Vector3 aim))
        {
            _buildGhost.Visible = false;
            return;
        }

        (Vector3 position, float yaw) = SnapPlacement(item, aim);
        _buildGhost.Visible = true;
        _buildGhost.GlobalPosition = position;
        _buildGhost.Rotation = new Vector3(0f, yaw, 0f);

        if (_ghostMaterial is null) return;
        BuildField? field = BuildField.Current;
        if (field is null) return;
        // Red where the piece could not stand; otherwise amber shading toward
        // blue by the sink the placement check reports.
        BuildField.PlacementCheck verdict = field.EvaluatePlacement(item, position, yaw, out float sink);
        // A sink of 0 gives amber and 1 gives the light blue the ghost was made with. For example,
        // a sink of 0.5 gives roughly (0.75, 0.735, 0.6).
        _ghostMaterial.AlbedoColor = verdict == BuildField.PlacementCheck.Blocked
            ? new Color(1f, 0.2f, 0.15f, 0.4f)
            : new Color(1f, 0.62f, 0.2f, 0.35f)
                .Lerp(new Color(0.5f, 0.85f, 1f, 0.35f), sink);
    }

    /// Where the piece lands and how it is turned: snapped by the build field
    /// when there is one, otherwise at the aim with the body's turn.
    private (Vector3 Position, float Yaw) SnapPlacement(ItemDefinition item, Vector3 aim)
    {
        float bodyYaw = _modelYaw + _buildTurn;
        // The yaw is wrapped into [-pi, pi] before the build field sees it.
        float yaw = Mathf.Wrap(bodyYaw, -Mathf.Pi, Mathf.Pi);
        if (BuildField.Current is { } field && field.Snap(item, aim, yaw,
                out Vector3 point, out float snapped))
        {
            // A build turn past a quarter flips the snapped answer half round.
            bool turned = Mathf.Abs(_buildTurn) > Mathf.Pi / 2f;
            // Adding pi and wrapping again keeps the flipped yaw inside [-pi, pi]. For example, a
            // snapped 2.0 becomes about -1.14.
            return (point, turned ? Mathf.Wrap(snapped + Mathf.Pi, -Mathf.Pi, Mathf.Pi) : snapped);
        }

        return (aim, yaw);
    }

    /// What a blow with the held item, or with none, is worth.
    private float GetMeleeDamage()
    {
        ItemStack? stack = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))?.SelectedStack;
        if (stack is { IsEmpty: false, IsBroken: false } && stack.Definition.Damage > 0f)
            return stack.Definition.Damage;
        // A broken or empty stack, or an item with no damage, falls back to the held weapon's
        // figure, then to 5.
        return _heldWeaponDamage > 0f ? _heldWeaponDamage : 5f;
    }

    /// <summary>
    /// What a swing hits with: the body's strength times the combo step's
    /// multiplier, which for a charged blow grows with how full the charge was held.
    /// </summary>
    public float SwingPower
    {
        get
        {
            float body = Strength;
            // Step 2 is the charged step and falls to the default arm. With half a charge, 0.5, it
            // gives 1.85.
            float step = _attackComboStep switch
            {
                0 => 0.8f,
                1 => 1f,
                3 => 1.6f,
                _ => Mathf.Lerp(1.3f, 2.4f, _charge),
            };
            return body * step;
        }
    }

    /// <summary>
    /// What a step multiplies damage by on top of SwingPower: only the charged
    /// step scales it, by how full the charge was held.
    /// </summary>
    private float SwingDamageFactor()
    {
        // Step 2 stacks on top of SwingPower's own charge scaling. A full charge gives 2.4 x 2.2,
        // about 5.3 times the body's strength.
        return _attackComboStep switch
        {
            2 => Mathf.Lerp(1.25f, 2.2f, _charge),
            _ => 1f,
        };
    }

    /// <summary>What the held tool pushes back with; a bare hand pushes with 2.</summary>
    private float HeldKnockback()
    {
        ItemStack? stack = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))?.SelectedStack;
        return stack is { IsEmpty: false, IsBroken: false } ? stack.Definition.Knockback : 2f;
    }

    /// <summary>
    /// Where the swing landed in the rig's own terms, falling back to the
    /// analytic body read when there is no rig or the rig's ray misses.
    /// </summary>
    private static (HitZone Zone, Vector3 Impact) AimedZone(HitRig? rig,
        AnimalRecord record, Vector3 origin, Vector3 direction)
    {
        // The rig ray reaches 8 units from the origin.
        if (rig is not null && rig.Aim(origin, direction, 8f, out HitZone rayZone, out Vector3 on))
            return (rayZone, on);
        Vector3 impact = HitZones.ImpactPoint(record, origin, direction);
        return (HitZones.Classify(record, impact), impact);
    }

    /// <summary>The push a blow sends the struck animal with.</summary>
    private Vector3 ShoveFor(AnimalRecord target, Vector3 forward)
    {
        // The fourth step knocks with a fixed 4 rather than the held tool's push.
        float power = SwingPower;
        // The speed depends on the target's mass, so the same blow pushes a heavy species less.
        float speed = Knockback.Speed(_attackComboStep == 3 ? 4f : HeldKnockback(), power, target.Species.Mass);
        return Knockback.Impulse(GlobalPosition, target.Position, speed, forward);
    }

    /// <summary>The tier of the held tool, or 1 barehanded or with a broken one.</summary>
    private int GetHeldToolTier()
    {
        // A simulated player reads its own inventory, where a broken tool counts as none.
        // Otherwise the item is looked up by the held id alone, and whether it is broken is not
        // known.
        ItemDefinition? item = Simulated
            ? GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))?.SelectedStack is { IsEmpty: false, IsBroken: false } stack ? stack.Definition : null
            : ItemDatabase.Has(_currentHeldItemId) ? ItemDatabase.Get(_currentHeldItemId) : null;
        return item?.Tier ?? 1;
    }

    /// <summary>True when the held tool is tagged to chop trees - an axe.</summary>
    private bool HoldingAChoppingTool() => HeldItemTagged("chopping");

    /// <summary>True when the held tool is tagged to strike stone and ore free.
    /// Name-blind, so any pick counts.</summary>
    private bool HoldingAMiningTool() => HeldItemTagged("mining");

    /// <summary>Whether the held tool carries <paramref name="tag"/>; never for a
    /// bare hand or a broken tool.</summary>
    private bool HeldItemTagged(string tag)
    {
        ItemDefinition? item;
        ItemStack? stack = null;
        if (Simulated)
        {
            stack = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))?.SelectedStack;
            item = stack is { IsEmpty: false } held ? held.Definition : null;
        }
        else
        {
            item = ItemDatabase.Has(_currentHeldItemId) ? ItemDatabase.Get(_currentHeldItemId) : null;
        }

        // Otherwise the stack stays null, and a broken tool's tags still count.
        if (item is null || stack is { IsBroken: true })
            return false;

        foreach (string itemTag in item.Tags)
        {
            if (itemTag == tag)
                return true;
        }

        return false;
    }
}
