/*
 * Handles three player behaviours: sleeping while pinned to a bed, a heavy round's damage to world
 * structures, and tripping into a ragdoll. StrikeStructure and StrikeFarTree scale a round's
 * damage by range falloff and the gun's Structural factor, then hand it to whichever world field
 * owns the object that was hit, returning the impact material. Trip, UpdateTripped, BeginStandUp
 * and FinishStandUp share _tripTimer, _getUpTimer, _tripCooldown, _ragdoll and the saved collision
 * layer, and run in that order: ragdoll, settle, get-up blend, recovery. The collision and landing
 * checks ask TripHazard whether a hit becomes a Trip or a lighter Fumble.
 */
using Godot;
using Zalteno.Core.Actor.Equipment.GunFx;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.Audio;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Gen.Frontier;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// The locally controlled character: sleeping in a bed, structural damage from gunfire, and tripping.
/// </summary>
public partial class PlayerController : CharacterBody3D
{
    /// <summary>
    /// True through both the ragdoll phase and the get-up blend, so Trip, Fumble and the obstacle
    /// and landing checks cannot start again until FinishStandUp clears both timers.
    /// </summary>
    public bool IsTripped => _tripTimer > 0f || _getUpTimer > 0f;
    public float TripCooldown => _tripCooldown;

    private void StepSleeping(float dt)
    {
        // Every sleeping frame reports a grounded, non-jumping, non-aiming body with no landing
        // pending, so nothing downstream reacts to movement while the body is pinned to the bed.
        JumpedThisFrame = false;
        LandedThisFrame = false;
        Medium = PlayerController.MovementMedium.Ground;
        _wasGrounded = true;
        TimeToLand = float.PositiveInfinity;
        IsAiming = false;
        PinToBed();

        Basis cameraBasis = GetCameraBasis();
        // The pitch comes from the vertical part of the camera's forward vector, and the clamp
        // keeps Asin inside its domain. For example, a camera looking 30° up has -Z.Y = 0.5, which
        // gives a pitch of about 0.52 rad.
        AimPitch = Mathf.Asin(Mathf.Clamp(-cameraBasis.Z.Y, -1f, 1f));
        ViewDirection = -cameraBasis.Z;
        // The grace timer counts down to zero and stays there, so input is ignored only at first.
        // The move axis is compared by squared length against StepGrace.
        _getUpGrace = Mathf.Max(0f, _getUpGrace - dt);
        if (_getUpGrace <= 0f && !_getUpAsked
            && (JustPressed("jump") || MoveAxis().LengthSquared() > StepGrace))
        {
            // The flag is set before the request, so only one wake request goes out even if no
            // furniture field exists or the wake takes several frames.
            _getUpAsked = true;
            FurnitureField.Current?.RequestWake();
        }

        PublishAnimationState();
    }

    /// Damage falloff: full up to <c>FalloffStart</c>, easing to half at the gun's range.
    private static float Falloff(FirearmSpec gun, float distance)
        => distance <= FalloffStart
            ? 1f
            : Mathf.Lerp(1f, 0.5f, Mathf.Clamp((distance - FalloffStart) / (gun.Range - FalloffStart), 0f, 1f));

    /// <summary>Applies a heavy round's structural damage to what it hit: trees, build pieces, salvage,
    /// town pieces, furniture, deposits and boulders. Null when it does nothing or hits nothing of these.</summary>
    private Impact? StrikeStructure(Bullet bullet, RayHit hit, float distance)
    {
        FirearmSpec gun = bullet.Gun;
        // For example, 40 damage at a falloff of 0.75 with Structural 0.5 gives a bang of 15.
        float bang = bullet.Damage * Falloff(gun, distance) * gun.Structural;
        if (bang <= 0f || hit.Collider is not { } structure)
        {
            return null;
        }

        Vector3 forward = bullet.Velocity.Normalized();
        // This is a point one unit back from the hit along the round's flight. It is passed as the
        // strike point for deposits and boulders.
        Vector3 inward = hit.Position - forward;
        // The checks run in order and the first match wins. Direct node types come first, then the
        // key lookups for towns, furniture, deposits and boulders.
        if (structure is TreeTrunk trunk)
        {
            ChopFromAfar(trunk.Id, trunk.Placement, hit.Position, forward, bang);
            return Impact.Wood;
        }
        if (structure is BuildPiece build)
        {
            // TierPenalty compares the gun's structural tier with the piece's tier. When it brings
            // the damage to zero, no number is shown and no damage is requested, but the hit still
            // reports Wood.
            float applied = bang * TierPenalty(gun.StructuralTier, build.Tier);
            LogStructureHit($"piece {build.PieceId} (tier {build.Tier})", applied, build.Health);
            if (applied > 0f && BuildField.Current is { } building)
            {
                DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, applied, false);
                building.RequestDamagePiece(build.PieceId, applied);
            }
            return Impact.Wood;
        }
        if (structure is SalvagePile pile)
        {
            // Salvage takes half the bang with no tier penalty. It is struck from the pile's own
            // position pulled one unit back toward the shooter.
            float dent = bang * 0.5f;
            // A health of -1 makes LogStructureHit leave out the health text.
            LogStructureHit($"salvage {pile.Id.Packed:X}", dent, -1f);
            SalvageField.Current?.RequestStrike(pile.Id, dent, pile.GlobalPosition - forward);
            return Impact.Metal;
        }
        // The key depends on the shape index as well as the collider. A key can resolve here even
        // when the material lookup below fails.
        if (TownDamageField.TryKeyOf(structure, hit.Shape, out long townKey))
        {
            // If there is no town field or no material, no damage is applied. TownImpact then
            // repeats the lookup and returns Ground.
            if (TownDamageField.Current is { } town && TownDamageField.TryPiece(townKey, out _, out _, out ItemDefinition? townMat))
            {
                float applied = bang * TierPenalty(gun.StructuralTier, townMat.Tier);
                LogStructureHit($"town {townMat.Id} {TownDamageField.BuildingOf(townKey)}/{TownDamageField.PieceOf(townKey)} (tier {townMat.Tier})",
                    applied, town.HealthOf(townKey));
                if (applied > 0f)
                {
                    DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, applied, false);
                    town.RequestDamage(townKey, applied);
                }
            }
            return TownImpact(structure, hit.Shape);
        }
        if (FurnitureField.TryKeyOf(structure, out long furnishing))
        {
            if (FurnitureField.Current is { } furniture)
            {
                // Furniture takes the full bang with no tier penalty or halving.
                LogStructureHit($"furniture {furnishing:X}", bang, furniture.HealthOf(furnishing));
                DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, bang, false);
                furniture.RequestDamage(furnishing, bang);
            }
            return Impact.Wood;
        }
        // Deposits take half the bang and then the tier penalty against the deposit's tool tier.
        // The quarter index tells the field which part of the deposit was hit.
        if (DepositScatter.Current is { } deposits && deposits.PieceOf(structure, out long depKey, out int quarter))
        {
            if (deposits.KindOf(depKey, out DepositKind kind, out _))
            {
                float applied = bang * 0.5f * TierPenalty(gun.StructuralTier, kind.ToolTier);
                LogStructureHit($"{kind.Name} deposit {depKey:X}/{quarter} (tier {kind.ToolTier})", applied, -1f);
                if (applied > 0f)
                {
                    DepositField.Current?.RequestStrike(depKey, quarter, applied, inward);
                }
            }
            // An unknown deposit kind still reports Stone but applies nothing.
            return Impact.Stone;
        }
        if (StoneScatter.Current is { } stones && stones.PieceOf(structure, out long bouldKey, out int quad))
        {
            float applied = bang * 0.5f;
            LogStructureHit($"boulder {bouldKey:X}/{quad}", applied, -1f);
            StoneField.Current?.RequestStrike(bouldKey, quad, applied, inward);
            return Impact.Stone;
        }
        return null;
    }

    /// Looks for a living tree trunk along the round's path from <paramref name="from"/> to <paramref name="to"/>
    /// and chops it with the round's structural damage. False when the path meets no trunk.
    private bool StrikeFarTree(Bullet bullet, Vector3 from, Vector3 to, out ImpactRecord impact)
    {
        // The out value is default on every false return.
        impact = default;
        if (WorldRuntime.Current is not { } world || FellField.Current is not { } felling)
        {
            return false;
        }
        // A coarse gate before any walk: the ground along the stretch, and where the bole ends can be.
        float ground = Mathf.Max(world.HeightAt(from.X, from.Z), world.HeightAt(to.X, to.Z));
        if (Mathf.Min(from.Y, to.Y) > ground + 25f)
        {
            return false;
        }
        if (!TreeTrunk.TrunkAlong(world.Surface, felling.Ledger, from, to, out TreePlacement tree, out Vector3 point))
        {
            return false;
        }
        FirearmSpec gun = bullet.Gun;
        // Falloff is measured from where the round was fired to the trunk point, not from the
        // start of this stretch.
        float falloff = Falloff(gun, bullet.Origin.DistanceTo(point));
        float blow = bullet.Damage * falloff * gun.Structural;
        Vector3 forward = bullet.Velocity.Normalized();
        ChopFromAfar(tree.Id, tree, point, forward, blow);
        // The impact normal points horizontally out from the trunk axis. A point on the axis falls
        // back to facing the shooter.
        Vector3 outward = new(point.X - tree.Position.X, 0f, point.Z - tree.Position.Z);
        impact = new ImpactRecord(point, outward.LengthSquared() > 1e-6f ? outward.Normalized() : -forward, Impact.Wood);
        return true;
    }

    /// What a town piece is made of decides the impact (wood, stone or metal by material tier).
    private static Impact TownImpact(GodotObject collider, int shape)
    {
        if (TownDamageField.TryKeyOf(collider, shape, out long key) && TownDamageField.TryPiece(key, out _, out _, out ItemDefinition? material))
        {
            // Tier 0 or 1 gives Wood, tier 2 gives Stone, and tier 3 or higher gives Metal.
            return material.Tier switch { <= 1 => Impact.Wood, 2 => Impact.Stone, _ => Impact.Metal };
        }
        return Impact.Ground;
    }

    private static void LogStructureHit(string what, float damage, float health)
    {
        if (TraceShots)
        {
            // Prints only when TraceShots is set. A negative health drops the health part from the
            // message.
            GD.Print($"[gun] heavy round on {what} for {damage:0.##}{(health >= 0f ? $" (health {health:0.#})" : string.Empty)}");
        }
    }

    public bool Trip(Vector3 tumbleVelocity, Vector3 contactPoint, TripHazard.HazardKind hazard, bool force = false)
    {
        // A player who is dead, seated, asleep or already tripped never trips. The cooldown is
        // checked only when the trip is not forced.
        if (IsDead || IsSeated || IsSleeping || IsTripped || (!force && _tripCooldown > 0f))
    {
        return false;
    }
        // The skeleton is looked up lazily on first use, preferring the node named
        // "GeneralSkeleton". Without a skeleton there can be no ragdoll, so the trip is refused.
        if (_skeleton == null && _model != null)
        {
            _skeleton = _model.FindChild("GeneralSkeleton", true, false) as Skeleton3D ?? _model.FindChild("Skeleton3D", true, false) as Skeleton3D;
        }
        if (_skeleton == null)
        {
            return false;
        }
        // No tripping where the world has no collision under the player.
        if (!force && WorldRuntime.Current is { } worldRt && !worldRt.HasCollisionAt(GlobalPosition))
        {
            return false;
        }
        // The first-person state is remembered so that FinishStandUp, or the failure path below,
        // can restore it.
        CancelAttack("tripped");
        IsAiming = false;
        if (_isFirstPersonVisuals)
        {
            _wasFirstPersonBeforeTrip = true;
            SetFirstPersonVisuals(false);
        }

        AnimationTree? tree = FindChild("AnimationTree", true, false) as AnimationTree;
        if (tree != null)
        {
            tree.Active = false;
        }
        // The layer is saved before it is zeroed, because BeginStandUp and the failure branch
        // restore it from this field.
        _aliveCollisionLayer = CollisionLayer;
        CollisionLayer = 0; // do not collide with regular static environment structures while ragdolling
        _ragdoll = Ragdoll.Spawn(_skeleton, BodyMass, Velocity, contactPoint, tumbleVelocity, true);
        // If the ragdoll fails to spawn, the steps above are undone and the player falls back to a
        // Fumble. The result is still false even if the fumble happens.
        if (_ragdoll == null)
        {
            CollisionLayer = _aliveCollisionLayer;
            if (tree != null)
            {
                tree.Active = true;
            }

            if (_wasFirstPersonBeforeTrip)
            {
                SetFirstPersonVisuals(true);
                _wasFirstPersonBeforeTrip = false;
            }

            Fumble(hazard, null, force); // Recover using body mechanics if ragdoll bodies fail to spawn
            return false;
        }

        _tripTimer = TripMaxDuration;
        _tripCooldown = 3.5f;

        Audio.Sfx.Play(TripHazard.GetSoundForHazard(hazard, TripHazard.TripOutcome.Trip), GlobalPosition, 2.0f);
        Audio.Sfx.Play(SfxCue.Land, GlobalPosition, 1.0f);
        ImpactFX.Shake(GlobalPosition, 0.35f, 15f);

        GD.Print($"[player] {Name} tripped over {hazard}!");
        return true;
    }

    /// <summary>Trips the player forward, along their motion or else their facing.</summary>
    public bool Trip(bool force = true)
    {
        // Above 0.5 m/s (squared 0.25), the full velocity including any vertical part sets the
        // direction. Otherwise the model's yaw is used: a yaw of 0 gives (0, 0, -1).
        Vector3 horiz = Velocity.LengthSquared() > 0.25f
            ? Velocity.Normalized()
            : new Vector3(-Mathf.Sin(_modelYaw), 0f, -Mathf.Cos(_modelYaw));
        // The tumble is 3.5 along that direction plus 1 downward. The contact point sits
        // HeavyChargeFrom ahead of the player.
        Vector3 tumble = horiz * 3.5f + Vector3.Down * 1f;
        Vector3 contact = GlobalPosition + horiz * HeavyChargeFrom;
        return Trip(tumble, contact, TripHazard.HazardKind.Stone, force);
    }

    /// <summary>
    /// A near fall: the player staggers and loses momentum, deflected off the obstacle's normal when one is given.
    /// </summary>
    public bool Fumble(TripHazard.HazardKind hazard, Vector3? obstacleNormal = null, bool force = false)
    {
        // Same guard as Trip, but no skeleton is needed, which is why Trip can fall back to this.
        if (IsDead || IsSeated || IsSleeping || IsTripped || (!force && _tripCooldown > 0f))
        {
            return false;
        }

        // Max keeps a longer stagger already running from being shortened.
        _staggerTimer = Mathf.Max(_staggerTimer, HeavyChargeFrom); // Play the fumble wave animation
        _tripCooldown = 0.75f;

        // Normals shorter than 0.1 are treated as absent. The velocity component into the obstacle
        // is removed so the player slides along it. For example, (4, 0, 3) against the normal (-1,
        // 0, 0) shears to (0, 0, 3), and the back-off is max(2.5, 5·0.65) = 3.25.
        if (obstacleNormal is { } normal && normal.LengthSquared() > 0.01f)
        {
            normal = normal.Normalized();
            Vector3 sheared = Velocity - normal * Velocity.Dot(normal);
            float backOff = Mathf.Max(2.5f, Velocity.Length() * 0.65f);
            Velocity = sheared.Normalized() * backOff + Vector3.Up * HeavyChargeFrom;
        }
        else
        {
            // Without a normal, horizontal speed keeps 65% and a small upward kick of 0.3 is
            // added.
            Velocity = new Vector3(Velocity.X * 0.65f, Velocity.Y + 0.3f, Velocity.Z * 0.65f);
        }

        // GlobalPosition and the surface probe need the node in the scene tree, so outside it the
        // local Position and a dirt footstep are used.
        Vector3 position = IsInsideTree() ? GlobalPosition : Position;
        ImpactFX.Shake(position, 0.14f, ShoveStaminaCost);
        Audio.Sfx.Play(TripHazard.GetSoundForHazard(hazard, TripHazard.TripOutcome.Fumble), position, 1f);
        Audio.Sfx.Play(Audio.Sfx.Footstep(IsInsideTree() ? SurfaceUnderfoot() : Audio.Surface.Dirt), position, 2f);
        GD.Print($"[player] {Name} countered fall on {hazard}!");
        return true;
    }

    /// <summary>Fumbles in place, as over a stone.</summary>
    public bool Fumble(bool force = true)
    {
        return Fumble(TripHazard.HazardKind.Stone, null, force);
    }

    private void UpdateTripped(float dt)
    {
        // The get-up phase takes priority. t falls from 1 to 0 over 0.45 s; for example, 0.225 s
        // left gives a blend weight of 0.5.
        if (_getUpTimer > 0f)
        {
            _getUpTimer -= dt;
            float t = Mathf.Clamp(_getUpTimer / 0.45f, 0f, 1f);
            _ragdoll?.SetBlendWeight(t);
            if (_getUpTimer <= 0f)
            {
                FinishStandUp();
            }
            return;
        }

        _tripTimer -= dt;

        if (_ragdoll != null)
        {
            // The body follows the ragdoll's pelvis, or its centre of mass if there is no pelvis,
            // at terrain height. Without a world it keeps the pelvis height.
            Vector3 pelvisPos = _ragdoll.PelvisBody?.GlobalPosition ?? _ragdoll.GetCenterOfMass();
            float groundY = WorldRuntime.Current?.HeightAt(pelvisPos.X, pelvisPos.Z) ?? pelvisPos.Y;
            GlobalPosition = new Vector3(pelvisPos.X, groundY, pelvisPos.Z);

            // Tumble for at least one second before the body may settle early
            if ((TripMaxDuration - _tripTimer) >= 1.0f && _ragdoll.GetAverageLinearSpeed() < 0.35f)
            {
                _tripTimer = 0f; // settle early once resting on the ground
            }
        }

        if (_tripTimer <= 0f)
        {
            // This runs once, because BeginStandUp sets _getUpTimer and the next frames take the
            // branch above.
            BeginStandUp();
        }
    }

    private void BeginStandUp()
    {
        Vector3 pos = GlobalPosition;
        if (_ragdoll?.PelvisBody is { } pelvis)
        {
            // The player stands where the pelvis lies, projected onto the terrain.
            pos = pelvis.GlobalPosition;
        }

        if (WorldRuntime.Current is { } world)
        {
            pos.Y = world.HeightAt(pos.X, pos.Z);
        }
        GlobalPosition = pos;
        Velocity = Vector3.Zero;
        // The teleport is not smoothed from the old position.
        ResetPhysicsInterpolation();

        if (_ragdoll != null)
        {
            // The ragdoll holds its last pose while UpdateTripped fades its blend weight to zero.
            _ragdoll.FreezePose();
            _ragdoll.PhysicalBonesStopSimulation();
        }

        CollisionLayer = _aliveCollisionLayer;
        AnimationTree? tree = FindChild("AnimationTree", true, false) as AnimationTree;
        if (tree != null)
        {
            tree.Active = true;
        }

        if (GetNodeOrNull<PlayerAnimator>("Animator") is { } anim)
        {
            anim.PlayGetUp();
        }

        // This must match the 0.45 divisor in UpdateTripped, or the blend will not run from 1 to
        // 0.
        _getUpTimer = 0.45f;
        _tripTimer = 0f;

        Audio.Sfx.Play(Audio.Sfx.Footstep(SurfaceUnderfoot()), GlobalPosition, 1.5f);
    }

    private void FinishStandUp()
    {
        _getUpTimer = 0f;
        _tripTimer = 0f;
        // The cooldown starts only now, because UpdateTripCooldown does not tick while IsTripped
        // is true.
        _tripCooldown = 3f;
        _staggerTimer = StepGrace;

        if (_ragdoll != null)
        {
            // Clearing the reference lets the next Trip spawn a fresh ragdoll.
            _ragdoll.Dismiss();
            _ragdoll = null;
        }

        if (_wasFirstPersonBeforeTrip)
        {
            SetFirstPersonVisuals(true);
            _wasFirstPersonBeforeTrip = false;
        }

        GD.Print($"[player] {Name} stood up naturally from trip.");
    }

    /// <summary>Checks this move's collisions for an obstacle that trips or staggers the player.</summary>
    private void CheckObstacleCollisionsForTrip(Vector3 velocityBeforeMove)
    {
        // Only ground movement checks for trips, and only when no trip is running or cooling down.
        if (!Simulated || IsDead || IsTripped || _tripCooldown > 0f || Medium != MovementMedium.Ground)
        {
            return;
        }

        float horizSpeed = new Vector2(velocityBeforeMove.X, velocityBeforeMove.Z).Length();
        // Below 3.8 m/s horizontal speed, no collision can trip the player.
        if (horizSpeed < 3.8f)
    {
        return; // Too slow to trip
    }

        int slotCount = GetSlideCollisionCount();
        for (int i = 0; i < slotCount; i++)
        {
            KinematicCollision3D collision = GetSlideCollision(i);
            Vector3 normal = collision.GetNormal();

            // Ignore floors/slopes
            if (normal.Y > 0.6f)
            {
                continue;
            }

            // This is the speed into the surface. For example, 5 m/s straight at a wall whose
            // normal faces back gives 5.
            float impactSpeed = -velocityBeforeMove.Dot(normal);
            if (impactSpeed < 1.6f)
            {
                continue; // Too soft
            }

            TripHazard.HazardKind hazard = TripHazard.IdentifyObstacle(collision.GetCollider() as CollisionObject3D);
            if (hazard == TripHazard.HazardKind.None)
            {
                continue;
            }

            TripHazard.TripOutcome outcome = TripHazard.EvaluateCollision(hazard, impactSpeed, horizSpeed, null, 7.0f);
            // The first collision that yields Trip or Fumble ends the loop, so at most one
            // reaction fires per move.
            if (outcome == TripHazard.TripOutcome.Trip)
            {
                Vector3 tumble = velocityBeforeMove.Normalized() * Mathf.Max(3f, horizSpeed * 0.7f) + Vector3.Down * 1.5f;
                Vector3 contactPoint = collision.GetPosition();
                Trip(tumble, contactPoint, hazard, force: false);
                return; // Trip process handled
            }
            else if (outcome == TripHazard.TripOutcome.Fumble)
            {
                Fumble(hazard, normal, force: false);
                return; // Fumble process handled
            }
        }
    }

    /// <summary>Checks for hard landings that cause stumbling and tripping.</summary>
    private void CheckLandingForTrip(float fallSpeed)
    {
        if (!Simulated || IsDead || IsTripped || _tripCooldown > 0f)
        {
            return;
        }

        // Only a landing at 8.5 m/s or faster can cause a fumble/trip
        if (fallSpeed < 8.5f)
        {
            return; // Safe landing, no fumble
        }

        TripHazard.TripOutcome outcome = TripHazard.EvaluateLanding(fallSpeed);
        if (outcome == TripHazard.TripOutcome.Trip)
        {
            // Horizontal velocity is halved with a fixed 1.5 downward, and the player's own
            // position is the contact point.
            Vector3 tumble = new Vector3(Velocity.X * 0.5f, -1.5f, Velocity.Z * 0.5f);
            Trip(tumble, GlobalPosition, TripHazard.HazardKind.HighFall, force: false);
        }
        else if (outcome == TripHazard.TripOutcome.Fumble)
        {
            Fumble(TripHazard.HazardKind.HighFall, force: false);
        }
    }

    private void UpdateTripCooldown(float dt)
    {
        if (!IsTripped && _tripCooldown > 0f)
        {
            // The cooldown is frozen during a trip and clamped at zero.
            _tripCooldown = Mathf.Max(0, _tripCooldown - dt);
        }
    }

    /// Deals a chop to a tree directly through the felling field, showing a damage number at the hit point.
    private void ChopFromAfar(TreeId id, TreePlacement tree, Vector3 at, Vector3 dir, float blow)
    {
        // Nothing is chopped when the blow is zero or less, there is no felling field, or the tree
        // is already down.
        if (blow <= 0f || FellField.Current is not { } felling || felling.IsFelled(id))
        {
            return;
        }
        LogStructureHit($"tree {id.Cx},{id.Cz} ({tree.Height:0} m)", blow, felling.HealthOf(tree));
        DamageNumbersView.Spawn(at + Vector3.Up * 0.2f, blow, false);
        // The chop source sits 1.5 units back from the trunk centre along the shot's horizontal
        // direction. A vertical shot with no horizontal part uses Vector3.Forward instead.
        Vector3 away = new(dir.X, 0f, dir.Z);
        felling.RequestChop(id, blow, tree.Position - (away.LengthSquared() > 1e-6f ? away.Normalized() : Vector3.Forward) * 1.5f);
    }
}
