/*
 * Resolves what a bullet struck among world structures and turns its structural damage into a
 * material-scaled damage request to the field that owns that object, returning the impact effect
 * to play or null when nothing structural was hit. Structural damage is the bullet's damage times
 * distance falloff times the gun's structural factor, then passed through Breakage.Round for the
 * target's material and the gun's tier. The same partial class also tilts the swimming model about
 * the hips, picks and treats a nearby player with held medicine, locates the held weapon's trigger
 * node, and exposes trip and fumble state. Treatment shares _treatPeer, _treatHeldFor, _treatItem
 * and Treating: TryTreatOther starts a hold, StepTreatHold advances it each update, and
 * CancelTreat clears all four.
 */
using Godot;
using System.Collections.Generic;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Towns;
namespace Zalteno.Core.Actor.Player;

public partial class PlayerController
{
    /// <summary>
    /// Known node types are matched first by the switch; cases that break (a freed falling tree,
    /// non-solid foliage, a bush without its cut key) fall through to the registry lookups below,
    /// tried in order: build field, town, furniture, ore deposits, boulders. Null means the
    /// collider belongs to none of them.
    /// </summary>
    private GunFx.Impact? StrikeStructure(Bullet bullet, RayHit hit, float distance)
    {
        FirearmSpec gun = bullet.Gun;
        // Example: damage 40, falloff 0.5 and structural factor 2 give 40 before material
        // rounding.
        float structural = bullet.Damage * Falloff(gun, distance) * gun.Structural;
        int tier = gun.StructuralTier;
        GodotObject collider = hit.Collider;
        if (collider == null)
            return null;
        Vector3 dir = bullet.Velocity.Normalized();
        // A point one unit back along the bullet's path from the hit; the cut and strike requests
        // receive it instead of the exact surface point.
        Vector3 inset = hit.Position - dir;

        switch (collider)
        {
            case TreeTrunk trunk:
            {
                ChopFromAfar(trunk.Id, trunk.Placement, hit.Position, dir, structural, tier);
                return GunFx.Impact.Wood;
            }
            case FallingTree falling:
            {
                if (!GodotObject.IsInstanceValid(falling))
                    break;
                TreePlacement placement = falling.Placement;
                // Only the deposit branch passes a required tool tier as the last argument to
                // Breakage.Round; every other branch passes null.
                float dealt = Breakage.Round(structural, tier, TreeProfiles.MaterialOf(placement.MeshIndex, placement.Stage), null);
                LogStructureHit($"felled trunk {falling.Id.Cx},{falling.Id.Cz}", dealt, -1f);
                DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, dealt, false);
                if (dealt > 0f)
                    FellField.Current?.RequestCutTrunk(falling.Id, dealt, inset);
                // The shove needs the total knockback over all pellets to reach 2 and a positive
                // per-pellet value: 0.5 knockback with 4 pellets qualifies, one pellet of 0.5 does
                // not.
                if (bullet.Knockback * gun.Pellets >= 2f && bullet.Knockback > 0f)
                {
                    Vector3 shove = FallingTree.ShoveImpulse(dir, bullet.Knockback, (float)falling.Mass);
                    // Impulses shorter than 0.01 (squared length 1e-4) are dropped.
                    if (shove.LengthSquared() > 1e-4f)
                        FellField.Current?.RequestShoveTrunk(falling.Id, hit.Position, shove);
                }
                return GunFx.Impact.Wood;
            }
            case FoliageHitbox foliage:
            {
                if (!foliage.Solid)
                    break;
                Node bush = foliage.GetParent();
                if (bush == null || !bush.HasMeta(BushCuts.MetaKey))
                    break;
                long cutKey = bush.GetMeta(BushCuts.MetaKey).AsInt64();
                float dealt = Breakage.Round(structural, tier, MaterialKind.Softwood, null);
                LogStructureHit($"dead wood {cutKey:X}", dealt, -1f);
                DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, dealt, false);
                if (dealt > 0f)
                    BushCutField.Current?.RequestCut(cutKey, dealt, inset);
                return GunFx.Impact.Wood;
            }
            case BuildPiece piece:
            {
                // An unknown item id falls back to Hardwood, which sets both the breakage material
                // and the impact effect.
                MaterialKind material = ItemDatabase.Has(piece.ItemId)
                    ? Breakage.OfPiece(ItemDatabase.Get(piece.ItemId))
                    : MaterialKind.Hardwood;
                float dealt = Breakage.Round(structural, tier, material, null);
                LogStructureHit($"piece {piece.PieceId} (tier {piece.Tier})", dealt, piece.Health);
                DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, dealt, false);
                if (dealt > 0f)
                    BuildField.Current?.RequestDamagePiece(piece.PieceId, dealt);
                return ImpactOf(material);
            }
            case SalvagePile pile:
            {
                float dealt = Breakage.Round(structural, tier, MaterialKind.Wreck, null);
                LogStructureHit($"salvage {pile.Id.Packed:X}", dealt, -1f);
                DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, dealt, false);
                if (dealt > 0f)
                    SalvageField.Current?.RequestStrike(pile.Id, dealt, pile.GlobalPosition - dir);
                return GunFx.Impact.Metal;
            }
        }

        BuildField field = BuildField.Current;
        // Catches build pieces that did not match the BuildPiece case, resolved through the
        // collider and shape index; the logged tier shows 1 when no definition exists.
        if (field != null && field.TryResolveCollider(collider, hit.Shape, out int pieceId, out BuildRecord record))
        {
            ItemDefinition def = ItemDatabase.Has(record.ItemId) ? ItemDatabase.Get(record.ItemId) : null;
            MaterialKind material = def != null ? Breakage.OfPiece(def) : MaterialKind.Hardwood;
            float dealt = Breakage.Round(structural, tier, material, null);
            LogStructureHit($"piece {pieceId} (tier {def?.Tier ?? 1})", dealt, record.Health);
            DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, dealt, false);
            if (dealt > 0f)
                field.RequestDamagePiece(pieceId, dealt);
            return ImpactOf(material);
        }

        // Once a town key is found this branch always returns, even with no town field or
        // unresolved piece; TownImpact then repeats the lookup and falls back to Ground.
        if (TownDamageField.TryKeyOf(collider, hit.Shape, out long townKey))
        {
            TownDamageField town = TownDamageField.Current;
            if (town != null && TownDamageField.TryPiece(townKey, out SettlementBuilding _, out PiecePlacement _, out ItemDefinition def))
            {
                float dealt = Breakage.Round(structural, tier, Breakage.OfPiece(def), null);
                LogStructureHit($"town {def.Id} {TownDamageField.BuildingOf(townKey)}/{TownDamageField.PieceOf(townKey)} (tier {def.Tier})",
                    dealt, town.HealthOf(townKey));
                DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, dealt, false);
                if (dealt > 0f)
                    town.RequestDamage(townKey, dealt);
            }
            return TownImpact(collider, hit.Shape);
        }

        // Furniture reports a Wood impact whether or not a furniture field exists to take the
        // damage.
        if (FurnitureField.TryKeyOf(collider, out long furnitureKey))
        {
            FurnitureField furniture = FurnitureField.Current;
            if (furniture != null)
            {
                float dealt = Breakage.Round(structural, tier, MaterialKind.Furniture, null);
                LogStructureHit($"furniture {furnitureKey:X}", dealt, furniture.HealthOf(furnitureKey));
                DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, dealt, false);
                if (dealt > 0f)
                    furniture.RequestDamage(furnitureKey, dealt);
            }
            return GunFx.Impact.Wood;
        }

        DepositScatter deposits = DepositScatter.Current;
        if (deposits != null && deposits.PieceOf(collider, out long depositKey, out int depositPiece))
        {
            // A deposit whose kind can't be resolved takes no damage but still returns a Stone
            // impact.
            if (deposits.KindOf(depositKey, out DepositKind kind, out _))
            {
                float dealt = Breakage.Round(structural, tier, kind.Material, kind.ToolTier);
                LogStructureHit($"{kind.Name} deposit {depositKey:X}/{depositPiece} (tier {kind.ToolTier})", dealt, -1f);
                DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, dealt, false);
                if (dealt > 0f)
                    DepositField.Current?.RequestStrike(depositKey, depositPiece, dealt, inset);
            }
            return GunFx.Impact.Stone;
        }

        StoneScatter stones = StoneScatter.Current;
        if (stones != null && stones.PieceOf(collider, out long stoneKey, out int stonePiece))
        {
            float dealt = Breakage.Round(structural, tier, MaterialKind.Stone, null);
            LogStructureHit($"boulder {stoneKey:X}/{stonePiece}", dealt, -1f);
            DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, dealt, false);
            if (dealt > 0f)
                StoneField.Current?.RequestStrike(stoneKey, stonePiece, dealt, inset);
            return GunFx.Impact.Stone;
        }

        return null;
    }

    /// <summary>
    /// Covers trunks with no physics collider by testing the segment from..to against the world
    /// surface and the fell ledger. Segments whose lower end is over 25 m above the higher ground
    /// height at either end are skipped: ground heights 10 and 12 with a lowest Y of 40 exceed 37
    /// and return false.
    /// </summary>
    private bool StrikeFarTree(Bullet bullet, Vector3 from, Vector3 to, out ImpactRecord impact)
    {
        impact = default;
        WorldRuntime world = WorldRuntime.Current;
        if (world == null)
            return false;
        FellField fell = FellField.Current;
        if (fell == null)
            return false;
        float ground = Mathf.Max(world.HeightAt((float)from.X, (float)from.Z), world.HeightAt((float)to.X, (float)to.Z));
        if (Mathf.Min(from.Y, to.Y) > ground + 25f)
            return false;
        if (!TreeTrunk.TrunkAlong(world.Surface, fell.Ledger, from, to, out TreePlacement tree, out Vector3 at))
            return false;
        FirearmSpec gun = bullet.Gun;
        // Falloff uses the distance from the bullet's origin to the trunk point, not from the
        // segment start.
        float structural = bullet.Damage * Falloff(gun, (float)bullet.Origin.DistanceTo(at)) * gun.Structural;
        Vector3 dir = bullet.Velocity.Normalized();
        ChopFromAfar(tree.Id, tree, at, dir, structural, gun.StructuralTier);
        // A horizontal normal pointing out from the trunk axis; a hit on the axis itself falls
        // back to facing back along the bullet.
        Vector3 normal = new Vector3(at.X - tree.Position.X, 0f, at.Z - tree.Position.Z);
        normal = normal.LengthSquared() > 1e-6f ? normal.Normalized() : -dir;
        impact = new ImpactRecord(at, normal, GunFx.Impact.Wood);
        return true;
    }

    /// <summary>
    /// Ignores already-felled trees; the hit is logged and a damage number shown even when nothing
    /// is dealt, but a chop is requested only for positive damage. The chop point is 1.5 m from the
    /// trunk base toward the shooter horizontally, with Vector3.Forward used for a near-vertical
    /// shot.
    /// </summary>
    private void ChopFromAfar(TreeId id, TreePlacement tree, Vector3 at, Vector3 dir, float structural, int tier)
    {
        FellField fell = FellField.Current;
        if (fell == null || fell.IsFelled(id))
            return;
        float dealt = Breakage.Round(structural, tier, TreeProfiles.MaterialOf(tree.MeshIndex, tree.Stage), null);
        LogStructureHit($"tree {id.Cx},{id.Cz} ({tree.Height:0} m)", dealt, fell.HealthOf(tree));
        DamageNumbersView.Spawn(at + Vector3.Up * 0.2f, dealt, false);
        if (dealt <= 0f)
            return;
        Vector3 flat = new Vector3(dir.X, 0f, dir.Z);
        flat = flat.LengthSquared() > 1e-6f ? flat.Normalized() : Vector3.Forward;
        fell.RequestChop(id, dealt, tree.Position - flat * 1.5f);
    }

    private static GunFx.Impact TownImpact(GodotObject collider, int shape)
    {
        if (!TownDamageField.TryKeyOf(collider, shape, out long key)
            || !TownDamageField.TryPiece(key, out SettlementBuilding _, out PiecePlacement _, out ItemDefinition def))
            return GunFx.Impact.Ground;
        return ImpactOf(Breakage.OfPiece(def));
    }

    /// <summary>
    /// Masonry and Stone map to Stone, Metal to Metal, and every other material, including Wreck
    /// and Furniture, to Wood.
    /// </summary>
    private static GunFx.Impact ImpactOf(MaterialKind material)
    {
        switch (material)
        {
            case MaterialKind.Masonry:
            case MaterialKind.Stone:
                return GunFx.Impact.Stone;
            case MaterialKind.Metal:
                return GunFx.Impact.Metal;
            default:
                return GunFx.Impact.Wood;
        }
    }

    /// <summary>
    /// A negative health means untracked and is left out of the trace; callers without health data
    /// pass -1.
    /// </summary>
    private static void LogStructureHit(string what, float damage, float health)
    {
        if (TraceShots)
            GD.Print($"[gun] heavy round on {what} for {damage:0.##}" + (health >= 0f ? $" (health {health:0.#})" : string.Empty));
    }

    /// <summary>
    /// Returns the stroke's pitch clamped to SwimMaxTilt degrees, scaled by a smoothstep of
    /// horizontal speed between 0.3 and 0.6, so slow or nearly vertical strokes tilt little; below
    /// 0.0001 horizontal speed it returns 0.
    /// </summary>
    public static float SwimTiltFor(Vector3 stroke)
    {
        float flat = (float)new Vector2(stroke.X, stroke.Z).Length();
        if (flat < 0.0001f)
            return 0f;
        float pitch = (float)Mathf.Atan2(stroke.Y, flat);
        float max = Mathf.DegToRad(SwimMaxTilt);
        return Mathf.Clamp(pitch, -max, max) * Mathf.SmoothStep(0.3f, 0.6f, flat);
    }

    /// <summary>
    /// Tilts the node directly under the model that contains the skeleton, caching its rest
    /// transform when first found or replaced. The angle eases toward its target by 1 - exp(-5 dt),
    /// which keeps the rate independent of frame time; once both are near zero the tilt snaps to 0
    /// and the rest transform is restored once.
    /// </summary>
    internal void UpdateSwimTilt(float dt)
    {
        if (_model == null || _skeleton == null || !GodotObject.IsInstanceValid(_skeleton))
            return;
        if (_tiltNode == null || !GodotObject.IsInstanceValid(_tiltNode))
        {
            _tiltNode = TiltNodeUnder(_model, _skeleton);
            if (_tiltNode == null)
                return;
            _tiltRest = _tiltNode.Transform;
            _tiltApplied = false;
        }

        // Subtracting the water flow keeps a body drifting with the current from tilting.
        float target = Medium == MovementMedium.Water && !IsSeated && !IsSleeping && !IsSittingDown && !IsParachuting
            ? SwimTiltFor(Velocity - WaterFlow)
            : 0f;
        _swimTilt = Mathf.Lerp(_swimTilt, target, 1f - Mathf.Exp(-5f * dt));
        if (Mathf.Abs(_swimTilt) < 0.001f && Mathf.Abs(target) < 0.001f)
        {
            _swimTilt = 0f;
            if (_tiltApplied)
            {
                _tiltNode.Transform = _tiltRest;
                _tiltApplied = false;
            }
            return;
        }

        int hips = _skeleton.FindBone("Hips");
        if (hips >= 0)
        {
            // The tilt currently layered on the rest transform, removed below so the pivot is
            // measured in rest space and does not chase its own rotation.
            Transform3D applied = _tiltNode.Transform * _tiltRest.AffineInverse();
            Vector3 hipsInModel = _model.GlobalTransform.AffineInverse() * (_skeleton.GlobalTransform * _skeleton.GetBoneGlobalPose(hips).Origin);
            Vector3 hipsAtRest = applied.AffineInverse() * hipsInModel;
            // The pivot follows the hips at rate 4 so the body rotates about the hips rather than
            // the node origin.
            _tiltPivot = _tiltPivot.Lerp(hipsAtRest, 1f - Mathf.Exp(-4f * dt));
        }

        // Model forward after the yaw offset, crossed with up, gives the sideways axis about which
        // the body pitches.
        Vector3 forward = new Basis(Vector3.Up, -Mathf.DegToRad(ModelYawOffsetDegrees)) * Vector3.Forward;
        Vector3 axis = forward.Cross(Vector3.Up).Normalized();
        Basis tilt = new Basis(axis, _swimTilt);
        // Translating by pivot minus rotated pivot makes the rotation turn about _tiltPivot before
        // it is composed onto the rest transform.
        _tiltNode.Transform = new Transform3D(tilt, _tiltPivot - tilt * _tiltPivot) * _tiltRest;
        _tiltApplied = true;
    }

    /// <summary>
    /// Walks up from the skeleton to the ancestor whose parent is the model, returning the skeleton
    /// itself if the model is its parent; null if the walk runs out or that node is not a Node3D.
    /// </summary>
    private static Node3D TiltNodeUnder(Node3D model, Node skeleton)
    {
        Node node = skeleton;
        while (node != null && node.GetParent() != model)
            node = node.GetParent();
        return node as Node3D;
    }

    /// <summary>
    /// Among candidates within 2.5 m of the healer and ahead of the eye, picks the one whose chest
    /// point (1.1 m above position) lies closest to the aim ray, within 0.7 m; 0 means none. Ties
    /// go to the later candidate because of &lt;=. Example: a chest 2 m ahead and 0.3 m off-axis
    /// scores 0.3 and qualifies.
    /// </summary>
    public static long PickPatient(Vector3 eye, Vector3 forward, Vector3 healer, IEnumerable<(long, Vector3)> others)
    {
        long best = 0L;
        double bestMiss = 0.7f;
        Vector3 aim = forward.Normalized();
        foreach ((long peer, Vector3 position) in others)
        {
            if (healer.DistanceTo(position) > 2.5f)
                continue;
            Vector3 toChest = position + Vector3.Up * 1.1f - eye;
            float along = toChest.Dot(aim);
            if (along <= 0d)
                continue;
            double miss = (toChest - aim * along).Length();
            if (miss <= bestMiss)
            {
                bestMiss = miss;
                best = peer;
            }
        }
        return best;
    }

    /// <summary>
    /// Gives null unless this player is simulated, alive, unseated and holding medicine; other
    /// players that are dead or hidden are excluded.
    /// </summary>
    public PlayerController PatientInView()
    {
        if (!Simulated || IsDead || IsSeated)
            return null;
        ItemDefinition held = Bag?.SelectedStack?.Definition;
        if (held == null || !PlayerVitals.IsMedicine(held))
            return null;
        Camera3D camera = GetViewport()?.GetCamera3D();
        if (camera == null)
            return null;
        Node playersRoot = GameSession.Current?.PlayersRoot;
        if (playersRoot == null)
            return null;

        var candidates = new List<(long, Vector3)>();
        var byPeer = new Dictionary<long, PlayerController>();
        foreach (Node child in playersRoot.GetChildren())
        {
            if (child is PlayerController player && player != this && !player.IsDead && player.Visible)
            {
                candidates.Add((player.PeerId, player.GlobalPosition));
                byPeer[player.PeerId] = player;
            }
        }

        long picked = PickPatient(camera.GlobalPosition, -camera.GlobalBasis.Z, GlobalPosition, candidates);
        // PickPatient returns 0 for no pick, so 0 is treated as no patient here.
        if (picked == 0L || !byPeer.TryGetValue(picked, out PlayerController patient))
            return null;
        return patient;
    }

    /// <summary>
    /// The patient and hold progress from 0 to 1 while a timed treatment is running; null
    /// otherwise.
    /// </summary>
    public (PlayerController, float)? Treating { get; private set; }

    /// <summary>
    /// Releasing the button or changing target resets the held time and cancels. Example: needed 2
    /// and dt 0.5 give Hold three times then Done on the fourth step; needed 0 completes on the
    /// first held step.
    /// </summary>
    public static TreatStep StepTreat(ref float heldFor, float dt, float needed, bool buttonHeld, bool sameInView)
    {
        if (!buttonHeld || !sameInView)
        {
            heldFor = 0f;
            return TreatStep.Cancel;
        }
        heldFor += dt;
        return heldFor >= needed ? TreatStep.Done : TreatStep.Hold;
    }

    private bool TryTreatOther()
    {
        PlayerController patient = PatientInView();
        if (patient == null)
            return false;
        PlayerInventory bag = Bag;
        ItemDefinition medicine = bag?.SelectedStack?.Definition;
        if (medicine == null)
            return false;

        // Medicine with no treatment time is applied at once without entering the hold state.
        if (medicine.TreatSeconds <= 0f)
        {
            bag.RequestTreat(SelectedSlot.Index, patient.PeerId);
            return true;
        }

        // The peer and item id are stored so StepTreatHold cancels if the aim or selected item
        // changes mid-hold.
        _treatPeer = patient.PeerId;
        _treatHeldFor = 0f;
        _treatItem = medicine.Id;
        Treating = (patient, 0f);
        return true;
    }

    private void StepTreatHold(bool buttonHeld, float dt)
    {
        PlayerController patient = PatientInView();
        ItemDefinition medicine = Bag?.SelectedStack?.Definition;
        bool sameInView = patient != null && patient.PeerId == _treatPeer && medicine?.Id == _treatItem;
        switch (StepTreat(ref _treatHeldFor, dt, medicine?.TreatSeconds ?? 0f, buttonHeld, sameInView))
        {
            case TreatStep.Hold:
                // Progress is held time over treatment time, clamped to 0..1, with a 0.01 s floor
                // on the divisor.
                Treating = (patient, Mathf.Clamp(_treatHeldFor / Mathf.Max(medicine.TreatSeconds, 0.01f), 0f, 1f));
                return;
            case TreatStep.Done:
                // Treats the stored peer using the currently selected slot, then clears the hold.
                Bag.RequestTreat(SelectedSlot.Index, _treatPeer);
                CancelTreat();
                return;
            default:
                CancelTreat();
                return;
        }
    }

    private void CancelTreat()
    {
        _treatPeer = 0L;
        _treatHeldFor = 0f;
        _treatItem = string.Empty;
        Treating = null;
    }

    /// <summary>
    /// The "Trigger" descendant is looked up once per held weapon instance and cached; its rest
    /// position is captured at that lookup and ApplyTriggerPull offsets from it.
    /// </summary>
    public Node3D HeldTrigger
    {
        get
        {
            if (_heldWeaponInstance == null || !GodotObject.IsInstanceValid(_heldWeaponInstance))
                return null;
            if (_triggerOf != _heldWeaponInstance)
            {
                _triggerOf = _heldWeaponInstance;
                _trigger = _heldWeaponInstance.FindChild("Trigger", true, false) as Node3D;
                _triggerRest = _trigger?.Position ?? Vector3.Zero;
            }
            if (_trigger == null || !GodotObject.IsInstanceValid(_trigger))
                return null;
            return _trigger;
        }
    }

    public Vector3 HeldTriggerRest => HeldTrigger == null ? Vector3.Zero : _triggerRest;

    public void ApplyTriggerPull(float pull)
    {
        Node3D trigger = HeldTrigger;
        if (trigger == null)
            return;
        // Pull is clamped to 0..1, moving the trigger down by at most TriggerTravel.
        trigger.Position = _triggerRest + Vector3.Down * (TriggerTravel * Mathf.Clamp(pull, 0f, 1f));
    }

    /// <summary>
    /// Tripped lasts through both the trip and the get-up timer.
    /// </summary>
    public bool IsTripped => _tripTimer > 0f || _getUpTimer > 0f;

    /// <summary>
    /// Strength is the fumble timer over 0.4 s, clamped: 0.2 s left gives 0.5.
    /// </summary>
    public float FumbleStrength => Mathf.Clamp(_fumbleTimer / 0.4f, 0f, 1f);

    public float TripCooldown => _tripCooldown;
}
