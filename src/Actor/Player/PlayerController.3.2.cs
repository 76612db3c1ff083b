/*
 * Drives what the player holds and how it fights. UpdateHeldWeapon instantiates the held item's
 * scene under the weapon socket, lines its grip up with the socket and adds a torch flame for fire
 * or light items. StepAttackInput runs a small hold state machine each frame: a tap becomes a
 * light attack, a long hold becomes a stamina-draining heavy charge, and UpdateAttack then
 * advances the swing timers, hit windows and the short combo window. Remote copies of a player get
 * charge, light and swing state through the ApplyRemote and PlayRemoteSwing methods. First-person
 * camera helpers and hammer build or repair placement share the cached model and skeleton.
 */
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Stats;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using static Zalteno.Core.Combat.Knockback;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController
{
    public void UpdateHeldWeapon(ItemStack? stack)
    {
        // An empty or null stack is stored as an empty id, so it never counts as the same item as
        // a held one.
        string currentId = stack != null && !stack.IsEmpty ? stack.ItemId : string.Empty;
        string lastId = _currentHeldItemId;
        _currentHeldItemId = currentId;
    // Read damage from ItemDefinition
        if (stack != null && !stack.IsEmpty)
        {
            // A definition with zero or negative damage falls back to 5.
            _heldWeaponDamage = stack.Definition.Damage > 0f ? stack.Definition.Damage : 5f;
        }
        else
        {
            _heldWeaponDamage = 5f;
        }
        if (_socketOffset == null)
        {
            SetupWeaponSocket();
            // If no socket can be set up, the stack is still recorded and listeners are told, but
            // nothing is shown.
            if (_socketOffset == null)
            {
                _heldStack = stack != null && !stack.IsEmpty ? stack : null;
                OnHeldItemChanged(_heldStack);
                return;
            }
        }
        string priorMods = _heldMods;
        _heldMods = stack != null && !stack.IsEmpty ? stack.Mods : string.Empty;
        // If the item id and mods are unchanged and the model exists, the scene is kept and only
        // the magazine visuals are refreshed. A change in mods alone still rebuilds the model.
        if (currentId.Length > 0 && currentId == lastId && _heldMods == priorMods && _heldWeaponInstance != null)
        {
            _heldStack = stack;
            RefreshMagazineVisuals();
            return;
        }
        // An attack or charge is only cancelled when the item id changes, not when only the mods
        // change.
        if (currentId != lastId)
        {
            CancelAttack("swapped held item");
        }
        if (_heldWeaponInstance != null)
        {
            _heldWeaponInstance.QueueFree();
            _heldWeaponInstance = null;
        }
        // Removes a flame that EnsureRemoteTorchFlame may have parented to the socket while no
        // model was present.
        _socketOffset?.GetNodeOrNull<TorchFlame>("HeldFlame")?.QueueFree();
        if (Simulated)
        {
            // When Simulated, the light flag is cleared here, and AttachHeldLight sets it again if
            // the new item is a fire or light source.
            HoldingLight = false;
        }
        if (stack == null || stack.IsEmpty)
        {
            OnHeldItemChanged(null);
            ApplySocketTransform();
            return;
        }
        // Tries ScenePath first, then ModelPath. Each is used only if it is non-empty and the
        // resource exists; otherwise the path is empty.
        string scenePath = stack.Definition.ScenePath.Length > 0 && ResourceLoader.Exists(stack.Definition.ScenePath) ? stack.Definition.ScenePath : stack.Definition.ModelPath.Length > 0 && ResourceLoader.Exists(stack.Definition.ModelPath) ? stack.Definition.ModelPath : string.Empty;
        if (scenePath.Length == 0)
        {
            OnHeldItemChanged(stack);
            ApplySocketTransform();
            return;
        }
        PackedScene? packed = GD.Load<PackedScene>(scenePath);
        if (packed == null)
        {
            OnHeldItemChanged(stack);
            ApplySocketTransform();
            return;
        }
        _heldWeaponInstance = packed.Instantiate<Node3D>();
        _heldWeaponInstance.Name = "HeldWeapon";
        _socketOffset?.AddChild(_heldWeaponInstance);
        // Every Area3D inside the held model, at any depth, is turned off both for detecting and
        // for being detected.
        foreach (Node node in _heldWeaponInstance.FindChildren("*", "Area3D", true, false))
        {
            if (node is Area3D area)
            {
                area.Monitoring = false;
                area.Monitorable = false;
            }
        }
        // The grip node is searched by name in this order: Handle, Grip, GripPoint.
        Node3D? grip = _heldWeaponInstance.FindChild("Handle", true, false) as Node3D ?? _heldWeaponInstance.FindChild("Grip", true, false) as Node3D ?? _heldWeaponInstance.FindChild("GripPoint", true, false) as Node3D;
        if (grip != null)
        {
            Transform3D gripLocal = Transform3D.Identity;
            // Multiplies the local transforms from the grip up to the model root, which gives the
            // grip's pose in the model's own space.
            for (Node? cur = grip; cur != null && cur != _heldWeaponInstance; cur = cur.GetParent())
            {
                if (cur is Node3D n3d)
                {
                    gripLocal = n3d.Transform * gripLocal;
                }
            }
            // With the inverse as the model transform, the grip lands on the socket origin with
            // the socket's orientation.
            _heldWeaponInstance.Transform = gripLocal.AffineInverse();
        }
        OnHeldItemChanged(stack);
        AttachHeldLight(stack.Definition);
    }

    private void AttachHeldLight(ItemDefinition def)
    {
        if (_heldWeaponInstance == null)
        {
            return;
        }
        bool fire = false;
        // Any tag equal to "fire" or "light" makes the item a light source.
        foreach (string tag in def.Tags)
        {
            if (tag == "fire" || tag == "light")
            {
                fire = true;
                break;
            }
        }
        HoldingLight = fire;
        // Called before the early return, so the socket pose follows HoldingLight for light and
        // non-light items alike.
        ApplySocketTransform();
        if (!fire)
        {
            return;
        }
        DisableShadows(_heldWeaponInstance);
        TorchFlame flame = new()
        {
            Name = "HeldFlame",
            Position = new Vector3(0f, 0.24f, 0f),
            CastShadows = Simulated
        };
        _heldWeaponInstance.AddChild(flame);
    }

    public void ApplyRemoteCharge(bool charging, float chargeLevel)
    {
        _remoteCharging = charging;
        _remoteCharge = chargeLevel;
        if (!Simulated)
        {
            // When Simulated is false, the incoming charge level is copied straight into _charge
            // as well as into the remote fields.
            _charge = chargeLevel;
        }
    }

    public void ApplyRemoteLight(bool holdingLight)
    {
        if (Simulated)
        {
            return;
        }
        bool changed = HoldingLight != holdingLight;
        HoldingLight = holdingLight;
        if (changed)
        {
            // The socket transform is only reapplied when the light flag actually flips.
            ApplySocketTransform();
        }
        if (holdingLight)
        {
            EnsureRemoteTorchFlame();
        }
        else
        {
            RemoveRemoteTorchFlame();
        }
    }

    private void EnsureRemoteTorchFlame()
    {
        // The flame goes under the held model when one exists, and otherwise under the socket. A
        // flame is never added if one named HeldFlame is already there.
        if (_heldWeaponInstance != null)
        {
            if (_heldWeaponInstance.GetNodeOrNull<TorchFlame>("HeldFlame") == null)
            {
                TorchFlame flame = new()
                {
                    Name = "HeldFlame",
                    Position = new Vector3(0f, 0.24f, 0f),
                    CastShadows = false
                };
                _heldWeaponInstance.AddChild(flame);
            }
            return;
        }
        if (_socketOffset != null && _socketOffset.GetNodeOrNull<TorchFlame>("HeldFlame") == null)
        {
            TorchFlame flame = new()
            {
                Name = "HeldFlame",
                Position = new Vector3(0f, 0.24f, 0f),
                CastShadows = false
            };
            _socketOffset.AddChild(flame);
        }
    }

    private void RemoveRemoteTorchFlame()
    {
        _heldWeaponInstance?.GetNodeOrNull<TorchFlame>("HeldFlame")?.QueueFree();
        // Both possible parents are cleared, because the flame may sit on either of them.
        _socketOffset?.GetNodeOrNull<TorchFlame>("HeldFlame")?.QueueFree();
    }

    public bool IsFirstPersonVisuals => _isFirstPersonVisuals;

    public Node3D? Model => _model ??= GetNodeOrNull<Node3D>(ModelPath);

    /// <summary>
    /// Returns null if there is no model, no skeleton, or neither a Neck nor a Head bone.
    /// </summary>
    public Vector3? GetFirstPersonEyePosition(Basis cameraBasis, float forwardOffset = 0.14f)
    {
        if (_model == null)
        {
            _model = GetNodeOrNull<Node3D>(ModelPath);
        }
        if (_model == null)
        {
            return null;
        }
        if (_skeleton == null)
        {
            // The skeleton is looked up once, by name (GeneralSkeleton, then Skeleton3D), and
            // cached for later calls.
            _skeleton = _model.FindChild("GeneralSkeleton", true, false) as Skeleton3D ?? _model.FindChild("Skeleton3D", true, false) as Skeleton3D;
        }
        if (_skeleton == null)
        {
            return null;
        }
        int neckBone = _skeleton.FindBone("Neck");
        int headBone = _skeleton.FindBone("Head");
        if (neckBone < 0 && headBone < 0)
        {
            return null;
        }
        Vector3 eyeInSkeleton;
        if (neckBone >= 0)
        {
            Transform3D neckGlobal = _skeleton.GetBoneGlobalPose(neckBone);
            int chestBone = _skeleton.FindBone("UpperChest");
            // Without an UpperChest bone, FirstPersonEyeOffset is applied unrotated in skeleton
            // space. With one, the offset turns with the chest.
            Basis chestBasis = chestBone < 0 ? Basis.Identity : _skeleton.GetBoneGlobalPose(chestBone).Basis.Orthonormalized();
            eyeInSkeleton = neckGlobal.Origin + chestBasis * FirstPersonEyeOffset;
        }
        else if (headBone >= 0)
        {
            // Fallback when there is no Neck bone: the Head bone origin itself, with no offset.
            eyeInSkeleton = _skeleton.GetBoneGlobalPose(headBone).Origin;
        }
        else
        {
            return null;
        }
        Vector3 worldEye = _skeleton.GlobalTransform * eyeInSkeleton;
        Vector3 horizontalForward = new(-cameraBasis.Z.X, 0f, -cameraBasis.Z.Z);
        // The camera forward with its height removed gives a level push. When looking almost
        // straight up or down, that flat vector has near-zero length, so the full -Z is used
        // instead.
        horizontalForward = horizontalForward.LengthSquared() > 0.0001f ? horizontalForward.Normalized() : -cameraBasis.Z;
        // With the default 0.14, the eye moves 0.14 units level in front of the bone point.
        return worldEye + horizontalForward * forwardOffset;
    }

    public void SetFirstPersonVisuals(bool firstPerson)
    {
        // The bone scale and shadow restore below run whichever value is passed in.
        _isFirstPersonVisuals = firstPerson;
        if (_model == null)
        {
            _model = GetNodeOrNull<Node3D>(ModelPath);
        }
        if (_model == null)
        {
            return;
        }
        if (_skeleton == null)
        {
            _skeleton = _model.FindChild("GeneralSkeleton", true, false) as Skeleton3D ?? _model.FindChild("Skeleton3D", true, false) as Skeleton3D;
        }
        if (_skeleton != null)
        {
            foreach (string name in new[] { "Head", "Neck" })
            {
                int boneIx = _skeleton.FindBone(name);
                if (boneIx >= 0)
                {
                    // Head and Neck pose scales are reset to one.
                    _skeleton.SetBonePoseScale(boneIx, Vector3.One);
                }
            }
        }
        // Puts back the shadow settings recorded in _firstPersonOriginalShadows. Meshes that have
        // since been freed are skipped, and the map is emptied afterwards.
        foreach (KeyValuePair<MeshInstance3D, GeometryInstance3D.ShadowCastingSetting> entry in _firstPersonOriginalShadows)
        {
            MeshInstance3D mesh = entry.Key;
            GeometryInstance3D.ShadowCastingSetting original = entry.Value;
            if (GodotObject.IsInstanceValid(mesh))
            {
                mesh.CastShadow = original;
            }
        }
        _firstPersonOriginalShadows.Clear();
    }

    public Vector3 KeepEyeOutOfHead(Vector3 eye, Vector3 viewForward, float aimBlend = 0f)
    {
        // Reading Model also fills _model, which the skeleton lookup below depends on.
        if (Model == null || viewForward.LengthSquared() < 0.0001f)
        {
            return eye;
        }
        if (_skeleton == null)
        {
            _skeleton = _model.FindChild("GeneralSkeleton", true, false) as Skeleton3D ?? _model.FindChild("Skeleton3D", true, false) as Skeleton3D;
        }
        int headBone = _skeleton?.FindBone("Head") ?? -1;
        Vector3 headCenter;
        if (_skeleton == null || headBone < 0)
        {
            // Without a Head bone, the head centre is estimated as 1.55 units along the model's up
            // axis from the player position.
            headCenter = GlobalPosition + Model!.GlobalBasis.Y.Normalized() * 1.55f;
        }
        else
        {
            // Uses the interpolated skeleton transform when physics interpolation is on, so the
            // head centre matches what is drawn this frame.
            Transform3D headGlobal = (_skeleton.IsPhysicsInterpolatedAndEnabled() ? _skeleton.GetGlobalTransformInterpolated() : _skeleton.GlobalTransform) * _skeleton.GetBoneGlobalPose(headBone);
            headCenter = headGlobal.Origin + headGlobal.Basis.Y.Normalized() * 0.09f;
        }
        Vector3 forward = viewForward.Normalized();
        // aimBlend is clamped to 0..1 and moves the clearance from HeadClearance to
        // HeadClearanceAimed.
        float headClearance = Mathf.Lerp(HeadClearance, HeadClearanceAimed, Mathf.Clamp(aimBlend, 0f, 1f));
        // This is the eye's distance in front of the head centre along the view direction. If it
        // is closer than the clearance plus padding, the eye is pushed forward to that distance.
        float along = (eye - headCenter).Dot(forward);
        const float projectionPadding = 0.06f;
        float minAlong = headClearance + projectionPadding;
        // Example: a clearance of 0.1 gives minAlong 0.16. An eye 0.05 ahead of the head centre
        // moves forward by 0.11, and one 0.2 ahead is returned unchanged.
        return along >= minAlong ? eye : eye + forward * (minAlong - along);
    }

    private static void DisableShadows(Node root)
    {
        if (root is GeometryInstance3D g)
        {
            g.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }
        // Goes through the whole subtree, not only direct children.
        foreach (Node child in root.FindChildren("*", "GeometryInstance3D", true, false))
        {
            if (child is GeometryInstance3D gi)
            {
                gi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            }
        }
    }

    private static void EnsureCombatActions()
    {
        // Each action is only added when it is missing, so bindings already in the InputMap are
        // kept. Both are created with a 0.2 deadzone.
        if (!InputMap.HasAction(Interned.Name("attack")))
        {
            InputMap.AddAction("attack", 0.2f);
            InputEventMouseButton lmb = new()
            {
                ButtonIndex = MouseButton.Left
            };
            InputMap.ActionAddEvent("attack", lmb);
        }
        if (!InputMap.HasAction(Interned.Name("shove")))
        {
            InputMap.AddAction("shove", 0.2f);
            InputMap.ActionAddEvent("shove", new InputEventMouseButton { ButtonIndex = MouseButton.Middle });
        }
    }

    public void StepAttackInput(bool pressedThisFrame, bool held, float dt)
    {
        // Swimming, diving, disabled input or death cancels any swing and charge and resets the
        // hold phase every frame.
        if (Medium is MovementMedium.Swim or MovementMedium.Dive || !InputEnabled || IsDead)
        {
            if (IsAttacking)
            {
                CancelAttack(Medium == MovementMedium.Water ? "in the water" : string.Empty);
            }
            CancelCharge(Medium == MovementMedium.Water ? "in the water" : string.Empty);
            _hold = HoldPhase.None;
            return;
        }
        if (IsAttacking)
        {
            return;
        }
        if (_staggerTimer > 0f)
        {
            return;
        }
        // A new press takes priority in this order: hammer use, then use of a consumable in the
        // selected slot, then the start of a Pending hold.
        if (pressedThisFrame)
        {
            if (HoldingHammer)
            {
                TryHammer();
                return;
            }
            PlayerInventory? bag = Bag;
            if (bag?.SelectedStack is { Definition.IsConsumable: true })
            {
                bag.Perform(InventoryOp.Use, SelectedSlot);
                return;
            }
            _hold = HoldPhase.Pending;
            _holdTime = 0f;
            return;
        }
        switch (_hold)
        {
            // Releasing before HoldThreshold turns the hold into a normal attack. Staying held
            // past it starts a heavy charge.
            case HoldPhase.Pending:
                if (!held)
                {
                    _hold = HoldPhase.None;
                    TryAttack();
                    return;
                }
                _holdTime += dt;
                if (_holdTime >= HoldThreshold)
                {
                    BeginCharge();
                }
                break;
            case HoldPhase.Charging:
                if (!held)
                {
                    ReleaseHeavy();
                    return;
                }
                _vitals ??= GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
                // The charge rises linearly to a cap of 1 over HeldChargeTime seconds while
                // stamina drains every frame. Running dry cancels the charge.
                _charge = Mathf.Min(1f, _charge + dt / HeldChargeTime());
                _vitals?.ConsumeStamina(ChargeStaminaDrain * dt);
                if (_vitals != null && _vitals.CurrentStamina <= 0f)
                {
                    CancelCharge("out of stamina");
                }
                break;
        }
    }

    private bool HasStaminaFor(float cost)
    {
        _vitals ??= GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        // Passes if no vitals node exists. Otherwise stamina must be above zero and at least half
        // the cost, so a cost of 12 needs 6.
        return _vitals == null || (_vitals.CurrentStamina > 0f && _vitals.CurrentStamina >= cost * 0.5f);
    }

    private void BeginCharge()
    {
        // Starting a charge only needs half of HeavyStaminaCost. The full cost is checked and paid
        // on release.
        if (!HasStaminaFor(HeavyStaminaCost))
        {
            _hold = HoldPhase.None;
            ChargeCancelled?.Invoke("out of stamina");
            return;
        }
        _hold = HoldPhase.Charging;
        _charge = 0f;
        FaceCamera();
    }

    private void ReleaseHeavy()
    {
        _hold = HoldPhase.None;
        _vitals ??= GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        // If stamina fell below the full heavy cost while charging, the release does nothing and
        // the charge is dropped.
        if (_vitals != null && _vitals.CurrentStamina < HeavyStaminaCost)
        {
            _charge = 0f;
            ChargeCancelled?.Invoke("out of stamina");
            GD.Print("[combat] heavy attack called off: not enough stamina to throw it");
            return;
        }
        _vitals?.ConsumeStamina(HeavyStaminaCost);
        // The heavy cost has already been paid here, which is why StartAttack takes no stamina for
        // step 2.
        StartAttack(2);
    }

    public void CancelCharge(string reason)
    {
        // Has no effect outside the Charging phase, so a Pending hold is left alone. An empty
        // reason clears the charge silently.
        if (_hold != HoldPhase.Charging)
        {
            return;
        }
        _hold = HoldPhase.None;
        _charge = 0f;
        if (reason.Length > 0)
        {
            ChargeCancelled?.Invoke(reason);
            GD.Print("[combat] heavy attack cancelled: " + reason);
        }
    }

    private float HeldChargeTime()
    {
        ItemStack? held = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))?.SelectedStack;
        if (held == null || held.IsEmpty)
        {
            // With nothing selected, GetUpGraceSeconds is used as the charge time.
            return GetUpGraceSeconds;
        }
        return held.Definition.ChargeTime;
    }

    public void ApplyKnockback(Vector3 impulse)
    {
        if (impulse.LengthSquared() < 0.0001f)
        {
            return;
        }
        _pendingKnockback += impulse;
        float horizontal = new Vector2(impulse.X, impulse.Z).Length();
        // The stagger is 60 percent of StaggerFor applied to the horizontal impulse. It only ever
        // extends a running stagger and never shortens it.
        _staggerTimer = Mathf.Max(_staggerTimer, StaggerFor(horizontal) * 0.6f);
        if (IsAttacking)
        {
            CancelAttack("knocked back");
        }
        // Any knockback cancels a swing, but a charge only breaks when the horizontal impulse
        // reaches ChargeBreakShove.
        if (horizontal >= ChargeBreakShove)
        {
            CancelCharge("knocked off balance");
        }
    }

    public void CancelAttack(string reason = "")
    {
        bool wasAttacking = IsAttacking;
        // Also true while Pending, so a hold still waiting to turn into a charge is reset too.
        bool wasCharging = IsCharging || _hold != HoldPhase.None;
        if (!wasAttacking && !wasCharging)
        {
            return;
        }
        _attackTimer = 0f;
        _attackDuration = 0f;
        _attackElapsed = 0f;
        _attackComboQueued = false;
        _comboTimer = 0f;
        _lastAttackComboStep = -1;
        _attackComboStep = 0;
        _charge = 0f;
        _struckTargetsThisAttack.Clear();
        _wornThisAttack = false;
        if (wasCharging)
        {
            CancelCharge(reason.Length > 0 ? reason : "attack cancelled");
        }
        _hold = HoldPhase.None;
        _holdTime = 0f;
        if (reason.Length > 0 & wasAttacking)
        {
            GD.Print("[combat] melee attack cancelled: " + reason);
        }
    }

    /// <summary>
    /// While the combo window is open, steps alternate 0, 1, 0, 1. After the window closes or after
    /// a heavy attack or shove, the next step is 0.
    /// </summary>
    private int GetNextAttackStep()
    {
        if (_comboTimer > 0f && _lastAttackComboStep >= 0)
        {
            return _lastAttackComboStep == 0 ? 1 : 0;
        }
        return 0;
    }

    public void TryAttack()
    {
        if (IsAttacking || _staggerTimer > 0f)
        {
            return;
        }
        int nextStep = GetNextAttackStep();
        // A mining tool with a valid mining target always uses step 1, the chop, at the higher
        // cost of 12.
        if (HoldingAMiningTool() && TryGetMiningHit(out _, out _, out _, out _, out _))
        {
            nextStep = 1;
        }
        float staminaCost = nextStep switch
        {
            1 => 12f,
            2 => HeavyStaminaCost,
            _ => 8f
        };
        if (!HasStaminaFor(staminaCost))
        {
            GD.Print("[combat] attack cancelled: out of stamina");
            return;
        }
        StartAttack(nextStep);
    }

    public void TryShove()
    {
        if (!InputEnabled || IsDead || IsSeated || IsSleeping || IsAttacking || _staggerTimer > 0f || _hold != HoldPhase.None || IsReloading || Medium is MovementMedium.Swim or MovementMedium.Dive)
        {
            return;
        }
        if (!HasStaminaFor(ShoveStaminaCost))
        {
            GD.Print("[combat] shove cancelled: out of stamina");
            return;
        }
        _comboTimer = 0f;
        _lastAttackComboStep = -1;
        BeginSwing(3);
        FaceCamera();
        _vitals ??= GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        _vitals?.ConsumeStamina(ShoveStaminaCost);
        if (IsMultiplayerAuthority())
        {
            CharacterStatsTracker.Current?.RecordShove();
        }
    }

    private void StartAttack(int step)
    {
        // The combo state is cleared here, after TryAttack has already chosen the step.
        // UpdateAttack opens the window again when the swing ends.
        _comboTimer = 0f;
        _lastAttackComboStep = -1;
        BeginSwing(step);
        FaceCamera();
        if (IsMultiplayerAuthority())
        {
            CharacterStatsTracker.Current?.RecordMeleeSwing(step == 2);
        }
        if (step != 2)
        {
            _vitals ??= GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
            // Light attacks cost 8 and chops cost 12. These must match the costs that TryAttack
            // checked.
            _vitals?.ConsumeStamina(step == 0 ? 8f : 12f);
        }
    }

    public void PlayRemoteSwing(int step, float modelYaw)
    {
        // The remote yaw is applied to the model right away, so the swing plays facing the same
        // way as on the sender.
        _modelYaw = modelYaw;
        if (_model != null)
        {
            Vector3 rotation = _model.Rotation;
            rotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
            _model.Rotation = rotation;
        }
        _remoteCharging = false;
        // Clamped to the valid steps 0 to 3, where 3 is the shove.
        BeginSwing(Mathf.Clamp(step, 0, 3));
    }

    private void BeginSwing(int step)
    {
        _attackComboStep = step;
        _attackElapsed = 0f;
        if (step == 3)
        {
            // Step 3 is the shove, with its own duration.
            _attackDuration = ShoveDuration;
            _attackTimer = _attackDuration;
            _charge = 0f;
        }
        else if (IsBareHanded)
        {
            _attackDuration = step switch
            {
                0 => 0.38f,
                1 => 0.48f,
                2 => 0.55f,
                _ => 0.4f
            };
            _attackTimer = _attackDuration;
            if (step != 2)
            {
                _charge = 0f;
            }
        }
        else
        {
            // A weapon heavy attack starts ChargePoseTime into its timeline, so only the part from
            // there to HeavyEnd is played. Example: a pose time of 0.3 and HeavyEnd of 0.9 leave a
            // 0.6 second timer.
            _attackDuration = step == 0 ? SlashDuration : ChopDuration;
            _attackTimer = _attackDuration;
            if (step == 2)
            {
                _attackElapsed = ChargePoseTime;
                _attackDuration = HeavyEnd;
                _attackTimer = _attackDuration - _attackElapsed;
            }
            else
            {
                // Only light swings reset _charge. A heavy swing keeps the charge built up during
                // the hold.
                _charge = 0f;
            }
        }
        _attackComboQueued = false;
        _attackIndex++;
        _struckTargetsThisAttack.Clear();
        _wornThisAttack = false;
        // The swing sound plays 1.2 units above the player, or above the local position when not
        // yet in the tree.
        Vector3 swingOrigin = (IsInsideTree() ? GlobalPosition : Position) + Vector3.Up * 1.2f;
        Sfx.Play(step == 2 ? SfxCue.SwingHeavy : SfxCue.Swing, swingOrigin);
    }

    private void FaceCamera()
    {
        if (IsSeated || IsSleeping)
        {
            return;
        }
        Basis cam = GetCameraBasis();
        // When the camera looks almost straight up or down, the flattened forward is too short to
        // define a direction, and the yaw is left unchanged.
        if (Flatten(-cam.Z).LengthSquared() > 0.0001f)
        {
            _modelYaw = Mathf.Atan2(cam.Z.X, cam.Z.Z);
            if (_model != null)
            {
                Vector3 rotation = _model.Rotation;
                rotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
                _model.Rotation = rotation;
            }
        }
    }

    public void UpdateAttack(float dt)
    {
        if (_comboTimer > 0f)
        {
            // The combo window counts down even when no swing is running. When it reaches zero,
            // the last step is forgotten.
            _comboTimer = Mathf.Max(0f, _comboTimer - dt);
            if (_comboTimer <= 0f)
            {
                _lastAttackComboStep = -1;
            }
        }
        if (!IsAttacking)
        {
            return;
        }
        _attackElapsed += dt;
        _attackTimer = Mathf.Max(0f, _attackTimer - dt);
        float hitStart;
        float hitEnd;
        if (_attackComboStep == 3)
        {
            hitStart = 0.12f;
            hitEnd = 0.3f;
        }
        else if (IsBareHanded)
        {
            hitStart = _attackComboStep == 0 ? 0.08f : _attackComboStep == 2 ? 0.16f : 0.14f;
            hitEnd = _attackComboStep == 0 ? 0.28f : _attackComboStep == 2 ? 0.45f : 0.38f;
        }
        else
        {
            hitStart = _attackComboStep == 0 ? SlashHitStart : _attackComboStep == 2 ? HeavyHitStart : ChopHitStart;
            hitEnd = _attackComboStep == 0 ? SlashHitEnd : _attackComboStep == 2 ? HeavyHitEnd : ChopHitEnd;
        }
        // The hit test runs on every frame while elapsed time is inside the step's window.
        // Example: a bare-handed step 0 tests from 0.08 to 0.28 seconds.
        if (_attackElapsed >= hitStart && _attackElapsed <= hitEnd)
        {
            PerformMeleeHitTest();
        }
        if (_attackTimer <= 0f)
        {
            _attackComboQueued = false;
            // Heavy attacks and shoves end the combo. Steps 0 and 1 open a 0.5 second window for
            // the next alternating step.
            if (_attackComboStep == 2 || _attackComboStep == 3)
            {
                _charge = 0f;
                _lastAttackComboStep = -1;
                _comboTimer = 0f;
                return;
            }
            _lastAttackComboStep = _attackComboStep;
            _comboTimer = 0.5f;
        }
    }

    public bool HoldingHammer
    {
        get
        {
            // Checks the hand stack, not the selected stack.
            ItemStack? hand = base.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))?.HandStack;
            return hand != null && !hand.IsEmpty && hand.Definition.IsHammer;
        }
    }

    /// <summary>
    /// Non-null only when a plan id is set, a hammer is held and the database knows the id.
    /// </summary>
    private ItemDefinition? PlannedPiece => BuildPlanId.Length > 0 && HoldingHammer && ItemDatabase.Has(BuildPlanId) ? ItemDatabase.Get(BuildPlanId) : null;

    private void TryHammer()
    {
        PlayerInventory bag = base.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        if (bag == null)
        {
            return;
        }
        ItemDefinition? planned = PlannedPiece;
        if (planned != null)
        {
            // With a planned piece, the snapped point and yaw are sent as a build request. Without
            // one, the nearest piece within 4 units is sent for repair.
            if (TryGetPlacementPoint(out Vector3 point))
            {
                (Vector3 snappedOrigin, float yaw) = SnapPlacement(planned, point);
                bag.RequestBuild(BuildPlanId, snappedOrigin, yaw);
                // The stat is recorded as soon as the request is sent, and only on the authority.
                if (IsMultiplayerAuthority())
                {
                    CharacterStatsTracker.Current?.RecordBuildPiecePlaced();
                }
            }
        }
        else
        {
            BuildPiece? damaged = BuildField.Current?.PieceInReach(GlobalPosition, 4f);
            if (damaged != null)
            {
                bag.RequestRepair(damaged.PieceId);
                if (IsMultiplayerAuthority())
                {
                    CharacterStatsTracker.Current?.RecordBuildPieceRepaired();
                }
            }
        }
    }

    private bool TryGetPlacementPoint(out Vector3 point)
    {
        Camera3D? camera = GetViewport()?.GetCamera3D();
        if (camera == null)
        {
            point = default;
            return false;
        }
        Transform3D ct = camera.GlobalTransform;
        Vector3 origin = camera.GlobalPosition;
        Vector3 dir = -ct.Basis.Z;
        // Casts 100 units along the camera's view direction.
        Vector3 to = origin + dir * 100f;
        const float reach = 25f;
        PhysicsDirectSpaceState3D? space = GetWorld3D()?.DirectSpaceState;
        if (space != null)
        {
            // Collision mask for the placement ray. The player's own body is excluded by its RID.
            uint mask = 65u;
            RayHit hit = Rays.Cast(space, origin, to, mask, GetRid(), false);
            if (hit.Collided)
            {
                Vector3 p = hit.Position;
                // This compares squared distance, so a reach of 25 accepts points within 5 units
                // of the player.
                if (p.DistanceSquaredTo(GlobalPosition) <= reach)
                {
                    WorldRuntime? runtimeForGp = WorldRuntime.Current;
                    // A hit on anything other than a build piece is lifted to at least the terrain
                    // height at that spot.
                    if (runtimeForGp != null && hit.Collider is not BuildPiece)
                    {
                        float groundAtP = runtimeForGp.HeightAt(p.X, p.Z);
                        p.Y = Mathf.Max(p.Y, groundAtP);
                    }
                    point = p;
                    return true;
                }
                // A hit beyond reach fails outright and does not fall back to the terrain
                // estimate.
                point = default;
                return false;
            }
        }
        // Fallback when no physics space exists or the ray hits nothing: works only when looking
        // down, and steps the ray onto the terrain height field.
        if (dir.Y < -0.05f)
        {
            WorldRuntime? runtime = WorldRuntime.Current;
            if (runtime != null)
            {
                // The first guess intersects the horizontal plane at the player's height. Example:
                // camera at y 10, player at y 8 and dir.Y of -0.5 give t = 4. Three refinements
                // then re-intersect with the terrain height under each probe.
                float t = (origin.Y - GlobalPosition.Y) / -dir.Y;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 probe = origin + dir * t;
                    float g = runtime.HeightAt(probe.X, probe.Z);
                    t = (origin.Y - g) / -dir.Y;
                }
                Vector3 hitGround = origin + dir * t;
                hitGround.Y = runtime.HeightAt(hitGround.X, hitGround.Z);
                if (hitGround.DistanceSquaredTo(GlobalPosition) <= reach)
                {
                    point = hitGround;
                    return true;
                }
            }
        }
        point = default;
        return false;
    }
}
