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

    /// <summary>True when the held item may break saplings: a bare hand, a broken
    /// tool, or anything that is not consumable.</summary>
    private bool CanBreakSaplings()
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

        // Breakage is only known on the simulated path. There stack stays null, so a broken tool
        // cannot be detected.
        if (item is null || stack is { IsBroken: true })
            return true;

        return !item.IsConsumable;
    }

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

    /// Strikes the salvage piles in the attack volume.
    private void StripWhatIsInFront(Shape3D shape, Transform3D shapeXform, float damage)
    {
        PhysicsShapeQueryParameters3D query = new()
        {
            Shape = shape,
            Transform = shapeXform,
            CollisionMask = 256,
            CollideWithBodies = true,
            CollideWithAreas = false,
            Exclude = [GetRid()],
        };
        foreach (Godot.Collections.Dictionary result in GetWorld3D().DirectSpaceState.IntersectShape(query, 4))
        {
            if (result.TryGetValue(Interned.Key("collider"), out Variant c)
                && c.AsGodotObject() is SalvagePile pile
                && _struckTargetsThisAttack.Add(pile.GetInstanceId()))            // only one strike per swing
            {
                Sfx.Play(SfxCue.HitDull, pile.GlobalPosition + Vector3.Up * 0.5f);
                ThrowChips(DebrisFX.Material.Stone, pile.GlobalPosition + Vector3.Up * 0.7f, damage);
                // Sounds and chips play for every copy. Only the simulated player shows the hit
                // and asks the field to apply it.
                if (Simulated)
                {
                    ShowHit(pile.GlobalPosition + Vector3.Up * 0.9f, damage, lethal: false);
                    if (damage > 0f)
                        SalvageField.Current?.RequestStrike(pile.Id, damage, GlobalPosition);
                }
            }
        }
    }

    /// Strikes player-built pieces and town buildings in the attack volume.
    /// A tool below the piece's tier lands a tenth of the blow per tier short.
    private void BatterWhatIsInFront(Vector3 center, Shape3D shape, Transform3D shapeXform, float damage)
    {
        PhysicsShapeQueryParameters3D query = new()
        {
            Shape = shape,
            Transform = shapeXform,
            CollisionMask = 41024,
            CollideWithBodies = true,
            CollideWithAreas = false,
            Exclude = [GetRid()],
        };
        foreach (Godot.Collections.Dictionary result in GetWorld3D().DirectSpaceState.IntersectShape(query, 4))
        {
            if (!result.TryGetValue(Interned.Key("collider"), out Variant c))
                continue;

            // The shape index tells which piece of a town collider was struck. It is -1 when the
            // result carries none.
            int shapeIndex = result.TryGetValue(Interned.Key("shape"), out Variant s) ? s.AsInt32() : -1;
            // Town pieces get their own tier rules and a separate guard against being struck
            // twice.
            if (TownDamageField.TryKeyOf(c.AsGodotObject(), shapeIndex, out long townKey))
            {
                BatterTownPiece(townKey, damage);
                continue;
            }

            if (c.AsGodotObject() is not BuildPiece piece
                || !_struckTargetsThisAttack.Add(piece.GetInstanceId()))
                continue;

            int toolTier = GetHeldToolTier();
            int pieceTier = piece.Tier;
            // One tier short lands a tenth and two short a hundredth. For example, a tier 1 tool
            // on a tier 3 piece lands damage x 0.01.
            float applied = toolTier >= pieceTier ? 1f : Mathf.Pow(0.1f, pieceTier - toolTier);
            float landed = damage * applied;
            Vector3 at = piece.GlobalPosition + Vector3.Up * 0.5f;

            Sfx.Play(SfxCue.HitWood, at);
            ThrowChips(DebrisFX.Material.Wood, at, landed);

            if (Simulated)
            {
                ShowHit(at, landed, lethal: false);
                if (landed > 0f)
                    BuildField.Current?.RequestDamagePiece(piece.PieceId, landed);
            }
        }
    }

    /// Strikes the settlement furniture in the attack volume.
    private void SplinterWhatIsInFront(Shape3D shape, Transform3D shapeXform, float damage)
    {
        PhysicsShapeQueryParameters3D query = new()
        {
            Shape = shape,
            Transform = shapeXform,
            CollisionMask = 16384,
            CollideWithBodies = true,
            CollideWithAreas = false,
            Exclude = [GetRid()],
        };
        foreach (Godot.Collections.Dictionary result in GetWorld3D().DirectSpaceState.IntersectShape(query, 8))
        {
            if (!result.TryGetValue(Interned.Key("collider"), out Variant c)
                || c.AsGodotObject() is not Node3D node
                || !FurnitureField.TryKeyOf(node, out long key)
                || !_struckTargetsThisAttack.Add((ulong)(key | -0x4000000000000000L)))
                continue;

            Vector3 at = node.GlobalPosition + Vector3.Up * 0.4f;
            Sfx.Play(SfxCue.HitWood, at);
            ThrowChips(DebrisFX.Material.Wood, at, damage);

            if (Simulated)
            {
                ShowHit(at, damage, lethal: false);
                if (damage > 0f)
                    FurnitureField.Current?.RequestDamage(key, damage);
            }
        }
    }

    private void BatterTownPiece(long key, float damage)
    {
        // The town key sets the top bit before it goes into the same struck set. One town piece is
        // struck once per attack.
        if (!_struckTargetsThisAttack.Add((ulong)(key | long.MinValue))
            || !TownDamageField.TryPiece(key, out SettlementBuilding building,
                out PiecePlacement placement, out ItemDefinition item))
            return;

        // This uses the same tier rule as built pieces.
        float landed = damage * TierPenalty(GetHeldToolTier(), item.Tier);
        Vector3 at = new Vector3(placement.X, placement.Y, placement.Z) + Vector3.Up * 1f;
        // Tier 2 and above sounds and chips like stone, and lower tiers like wood.
        Sfx.Play(item.Tier >= 2 ? SfxCue.HitDull : SfxCue.HitWood, at);
        ThrowChips(item.Tier >= 2 ? DebrisFX.Material.Stone : DebrisFX.Material.Wood,
            at, landed);
        if (!Simulated)
            return;

        ShowHit(at, landed, lethal: false);
        if (landed > 0f)
            TownDamageField.Current?.RequestDamage(key, landed);
    }

    /// Strikes the boulders and ore deposits in the swing. Only a mining tool
    /// does damage; any other blow chips the face and frees nothing.
    private void SmashWhatIsInFront(Vector3 center, Shape3D shape, Transform3D shapeXform,
        float damage, Vector3 forward)
    {
        StoneScatter? stones = StoneScatter.Current;
        DepositScatter? deposits = DepositScatter.Current;
        if (stones is null && deposits is null)
            return;

        int toolTier = GetHeldToolTier();
        // Only a pick puts a blow into the rock.
        bool mining = HoldingAMiningTool();
        // The raw swing is kept for deposits, which apply their own ore tier in place of tier 1.
        float swing = damage;
        // Without a pick, damage becomes 0, so boulders only chip and nothing is freed.
        damage = mining ? swing * TierPenalty(toolTier, 1) : 0f;

        PhysicsShapeQueryParameters3D query = new()
        {
            Shape = shape,
            Transform = shapeXform,
            CollisionMask = 512,
            CollideWithBodies = true,
            CollideWithAreas = false,
            Exclude = [GetRid()],
        };

        foreach (Godot.Collections.Dictionary result in GetWorld3D().DirectSpaceState.IntersectShape(query, 8))
        {
            if (!result.TryGetValue(Interned.Key("collider"), out Variant c))
                continue;
            Godot.GodotObject? struck = c.AsGodotObject();
            // The instance id guard stops a body overlapping both scatters from being struck
            // twice.
            if (struck is null || !_struckTargetsThisAttack.Add(struck.GetInstanceId()))
                // only one strike per swing, whichever kind of stone this overlaps
                continue;

            // Deposits are checked first, so a piece both scatters claim is treated as ore.
            if (deposits is not null
                && deposits.PieceOf(struck!, out long ofCell, out int ofPiece))
            {
                StrikeDeposit(deposits, struck!, ofCell, ofPiece, swing, toolTier, mining,
                    center, forward);
                continue;
            }

            if (stones is null || !stones.PieceOf(struck!, out long cell, out int piece))
                continue;

            Vector3 at = struck is Node3D node
                ? node.GlobalPosition + Vector3.Up * 0.4f
                : center;
            // The third argument differs by whether the blow landed any damage.
            Sfx.Play(SfxCue.HitDull, at, damage > 0f ? 2.0f : 0f);
            // Chips fly back toward the striker, opposite the swing.
            ThrowChips(DebrisFX.Material.Stone, at, damage, away: -forward);
            if (Simulated)
            {
                ShowHit(at, damage, lethal: false);
                if (damage > 0f)
                {
                    StoneField? field = StoneField.Current;
                    if (field is not null)
                    {
                        GD.Print($"[mining] strike boulder {cell:X} piece {piece} for {damage:0.#} damage");
                        field.RequestStrike(cell, piece, damage, GlobalPosition);
                    }
                }
            }
        }
    }

    /// <summary>Scales a blow by how far the striker's tool falls short of the
    /// work it met: one tier short is a tenth, two a hundredth. A tool at or
    /// above the work's tier hits it square on.</summary>
    private static float TierPenalty(int toolTier, int targetTier) =>
        toolTier >= targetTier ? 1f : Mathf.Pow(0.1f, targetTier - toolTier);

    /// <summary>
    /// Strikes a piece of an ore deposit. Without a pick, or with one below the
    /// ore's tier, the player is told why, at most once every six seconds.
    /// </summary>
    private void StrikeDeposit(DepositScatter deposits, Godot.GodotObject struck,
        long cell, int piece, float swing, int toolTier, bool mining,
        Vector3 center, Vector3 forward)
    {
        if (!deposits.KindOf(cell, out DepositKind kind, out Ring ring))
            return;

        // A pick below the ore's tier still lands a reduced share. For example, tier 2 on tier 3
        // ore lands a tenth.
        float landed = mining ? swing * TierPenalty(toolTier, kind.ToolTier) : 0f;
        Vector3 at = struck is Node3D node
            ? node.GlobalPosition + Vector3.Up * 0.4f
            : center;
        Sfx.Play(SfxCue.HitDull, at, landed > 0f ? 2.0f : 0f);
        ThrowChips(DebrisFX.Material.Stone, at, landed, away: -forward);
        if (!Simulated)
            return;

        ShowHit(at, landed, lethal: false);
        // This notice runs even when a reduced blow still lands.
        if (!mining || toolTier < kind.ToolTier)
        {
            ulong now = Time.GetTicksMsec();
            // The stamp only advances when a notice is actually sent, so a missing inventory does
            // not start the six second wait.
            if (now - _lastToolNoticeAt > 6000)
            {
                if (GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is { } notices)
                {
                    _lastToolNoticeAt = now;
                    notices.SendNotice(mining
                        ? $"{kind.Name} is too hard for this pick. It needs {DepositKind.PickFor(kind.ToolTier)} or better."
                        : $"{kind.Name} needs a pickaxe.");
                }
            }
        }

        if (landed > 0f)
            DepositField.Current?.RequestStrike(cell, piece, landed, GlobalPosition);
    }

    /// Throws chips off a struck surface, away from the body unless a direction is given.
    private void ThrowChips(DebrisFX.Material material, Vector3 at, float damage, Vector3 away = default)
    {
        // A zero or near-zero direction counts as none. Chips then fly flat toward the body.
        if (away.LengthSquared() < 0.0001f)
            away = Flatten(GlobalPosition - at);
        // A charged hit throws at 1.8, any other damaging hit at 1, and a blow that lands nothing
        // at 0.4.
        float power = damage > 0f ? _attackComboStep == 2 ? 1.8f : 1f : 0.4f;
        DebrisFX.Spawn(material, at, away, power);
    }

    /// Digs the ground where the swing lands, when a mining tool is held.
    private bool MineWhatIsInFront()
    {
        if (!Simulated || !HoldingAMiningTool() || MineField.Current is not { } field)
            return false;
        // One dig per stroke.
        if (!_struckTargetsThisAttack.Add(MiningStrokeId))
            return false;
        if (!TryGetDigPoint(out Vector3 point))
            return false;

        // A charged blow digs by how full the charge was held.
        float depth = _attackComboStep == 2 ? Mathf.Clamp(_charge, 0f, 1f) : 0f;
        if (MiningMode == MiningMode.Restore)
        {
            Sfx.Play(SfxCue.Place, point, 1f);
            ThrowChips(DebrisFX.Material.Dirt, point, Mathf.Lerp(0.8f, 1.5f, depth));
        }
        else if (MiningMode == MiningMode.Raise)
        {
            Sfx.Play(SfxCue.HitDull, point, depth > 0f ? 1f : -1f);
            ThrowChips(DebrisFX.Material.Dirt, point, Mathf.Lerp(1f, 2f, depth));
        }
        else
        {
            Sfx.Play(SfxCue.HitDull, point, depth > 0f ? 2.0f : 0f);
            // Plains is used when there is no world runtime.
            BiomeTable.Biome on = WorldRuntime.Current?.BiomeAt(point.X, point.Z) ?? BiomeTable.Biome.Plains;
            ThrowChips(DebrisFX.ForGround(on), point, Mathf.Lerp(1f, 2f, depth));
        }

        // Protected ground is refused, with a note in the log.
        if (!MineField.CanMine(point.X, point.Z))
        {
            GD.Print("[mining] this ground is protected");
            return false;
        }

        field.RequestDig(point, GlobalPosition, depth, MiningMode);
        // Only the authority records the stat, so the count is not raised once for each peer.
        if (IsMultiplayerAuthority())
        {
            CharacterStatsTracker.Current?.RecordOreMined();
        }
        return true;
    }

    /// Where the camera's view meets the world within reach, and whether what
    /// it met is a stone or ore piece, with that piece's rough radius.
    private bool TryGetMiningHit(out Vector3 point, out Vector3 normal,
        out bool isStoneObject, out float objectRadius, out GodotObject? hitObject)
    {
        point = default;
        normal = Vector3.Up;
        isStoneObject = false;
        objectRadius = 0.6f;
        hitObject = null;

        Camera3D? aiming = GetViewport()?.GetCamera3D();
        if (aiming is null || GetWorld3D()?.DirectSpaceState is not { } space)
            return false;

        Vector3 from = aiming.GlobalPosition;
        // The ray reaches 100 units, but the reach is checked afterward.
        Vector3 to = from + -aiming.GlobalTransform.Basis.Z * 100f;
        // The mask covers the ground and the stone layer, so stones and ore are hit as well as
        // ground.
        RayHit hit = Rays.Cast(space, from, to, 513u, GetRid());
        if (!hit.Collided)
            return false;

        Vector3 at = hit.Position;
        float dx = at.X - GlobalPosition.X, dz = at.Z - GlobalPosition.Z;
        // 20.25 is 4.5 squared, so anything more than 4.5 units away across the ground is out of
        // reach. Height is ignored.
        if (dx * dx + dz * dz > 20.25f)
            return false;

        point = at;
        // A degenerate normal falls back to straight up.
        normal = hit.Normal.LengthSquared() > 0.001f ? hit.Normal.Normalized() : Vector3.Up;

        hitObject = hit.Collider;
        GodotObject? st = hit.Collider;
        if (st is not null
            && StoneScatter.Current?.PieceOf(st, out _, out _) == true)
        {
            isStoneObject = true;
            objectRadius = ApproximateTargetRadius(st);
        }
        else if (st is not null
            && DepositScatter.Current?.PieceOf(st, out _, out _) == true)
        {
            isStoneObject = true;
            objectRadius = ApproximateTargetRadius(st);
        }
        else if (hit.Collider is CollisionObject3D col
            && (col.CollisionLayer & 512u) != 0)
        {
            isStoneObject = true;
            objectRadius = ApproximateTargetRadius(col);
        }

        return true;
    }

    /// <summary>The struck body's rough radius, read from its collider and scale.</summary>
    private static float ApproximateTargetRadius(GodotObject struck)
    {
        if (struck is not Node node)
            return 0.6f;
        // The shape is searched for first on the node itself, then on a child named
        // CollisionShape3D, then on any child shape.
        CollisionShape3D? shape = node as CollisionShape3D
            ?? node.GetNodeOrNull<CollisionShape3D>("CollisionShape3D");
        if (shape is null)
        {
            foreach (Node child in node.GetChildren())
            {
                if (child is CollisionShape3D available)
                {
                    shape = available;
                    break;
                }
            }
        }

        if (shape?.Shape is SphereShape3D sphere)
        {
            // Only the X scale is read, so the scale is assumed to be uniform.
            float scale = (node as Node3D)?.Scale.X ?? 1f;
            // Radii are kept at 0.3 or above. An unknown shape answers 0.6.
            return Mathf.Max(0.3f, sphere.Radius * scale);
        }

        // A box answers with half its wider side.
        if (shape?.Shape is BoxShape3D box)
        {
            float scale = (node as Node3D)?.Scale.X ?? 1f;
            return Mathf.Max(0.3f, Mathf.Max(box.Size.X, box.Size.Z) * 0.5f * scale);
        }
        return 0.6f;
    }

    /// A mark turned to lie on the struck surface, its flat side flush with the
    /// face and lined up with the camera's view where the surface allows.
    private static Basis OrientDecal(Vector3 normal, Basis cameraBasis)
    {
        Vector3 n = normal.LengthSquared() > 0.001f ? normal.Normalized() : Vector3.Up;
        // The camera's view direction projected onto the surface.
        Vector3 toward = -cameraBasis.Z;
        // This takes out the part of the view along the normal and leaves its projection on the
        // surface.
        Vector3 u = toward - n * toward.Dot(n);
        if (u.LengthSquared() < 0.001f)
        {
            // Struck head-on: the camera's own up serves, and failing that
            // a fixed axis.
            Vector3 up = cameraBasis.Y;
            u = up - n * up.Dot(n);
            if (u.LengthSquared() < 0.001f)
            {
                // On a near-level face, forward replaces up, which would lie almost along the
                // normal.
                Vector3 axis = Mathf.Abs(n.Y) > 0.9f ? Vector3.Forward : Vector3.Up;
                u = axis - n * axis.Dot(n);
            }
        }

        Vector3 xAxis = u.Normalized();
        // Crossing twice rebuilds a right-handed axis set at right angles to the normal.
        Vector3 zAxis = n.Cross(xAxis).Normalized();
        xAxis = zAxis.Cross(n).Normalized();
        // The columns put the normal on Y, so the mark's flat side lies flush with the face.
        return new Basis(zAxis, n, xAxis);
    }

    /// Where a dig lands: the ground the view meets within reach, never a
    /// stone or ore piece.
    private bool TryGetDigPoint(out Vector3 point)
    {
        // A stone or ore hit is refused, so digging never goes through a boulder to the ground
        // behind it.
        if (TryGetMiningHit(out point, out _, out bool isStoneObject, out float _, out _) && !isStoneObject)
            return true;

        point = default;
        return false;
    }
}
