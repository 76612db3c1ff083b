using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Actor;

/// <summary>
/// Third-person player controller. Built in code on CharacterBody3D.
/// </summary>
public partial class PlayerController : CharacterBody3D
{
    /// <summary>
    /// Clamps a world-space velocity in the model's own frame: forward up to
    /// <paramref name="forwardLimit"/>, backward and sideways up to their own limits.
    /// </summary>
    private Vector3 ClampDirectional(Vector3 target, float forwardLimit)
    {
        // Near-zero input (length under 0.01) is returned unchanged, vertical part included.
        if (target.LengthSquared() < 0.0001f)
        {
            return target;
        }
        // Moves into the model frame, where forward is −Z. _modelYaw carries no
        // ModelYawOffsetDegrees.
        Vector3 local = target.Rotated(Vector3.Up, -_modelYaw);
        float forward = -local.Z;
        float strafe = local.X;
        // Backward is capped by MaxBackwardSpeed and forward by the caller's limit; strafe is
        // capped by MaxStrafeSpeed either way.
        forward = Mathf.Clamp(forward, -MaxBackwardSpeed, forwardLimit);
        // Any input above the threshold comes back with Y = 0, so the caller must restore vertical
        // speed itself.
        return new Vector3(Mathf.Clamp(strafe, -MaxStrafeSpeed, MaxStrafeSpeed), 0f, -forward)
            .Rotated(Vector3.Up, _modelYaw);
    }

    /// <summary>
    /// Gravity, floor snap and the jump: a buffered press inside the coyote window starts a
    /// short anticipation, and the take-off impulse fires when it runs out.
    /// </summary>
    private void ApplyVertical(ref Vector3 velocity, bool grounded, float dt)
    {
        if (!grounded)
        {
            velocity.Y -= _gravity * dt;
        }
        else if (velocity.Y < 0f)
        {
            // A small downward speed instead of zero keeps the body pressing into the floor.
            velocity.Y = -0.1f;
        }

        if (_takeoffTimer > 0f)
        {
            _takeoffTimer -= dt;
            if (_takeoffTimer <= 0f)
            {
                _takeoffTimer = 0f;
                // This is the launch speed that peaks at JumpHeight: v = √(2·g·h), so g = 9.8 and
                // h = 1.2 give about 4.85. It overwrites the gravity applied above in the same
                // step.
                velocity.Y = Mathf.Sqrt(2f * _gravity * JumpHeight);
                JumpedThisFrame = true;
            }
        }
        else if (!IsAttacking && !IsCharging && _jumpBufferTimer > 0f && _coyoteTimer > 0f)
        {
            // Consuming both the buffer and the coyote window makes one press give one jump. While
            // the take-off timer runs, this branch is skipped.
            _jumpBufferTimer = 0f;
            _coyoteTimer = 0f;
            // The floor of 0.0001 keeps a zero anticipation on the timer path. The buffer is
            // already consumed, so a timer of exactly zero would leave the jump never firing; with
            // the floor it fires on the next step.
            _takeoffTimer = Mathf.Max(JumpAnticipation, 0.0001f);
        }
    }

    /// <summary>
    /// Estimates the time until touchdown while falling through the air, from a ray cast down
    /// one second of fall ahead. Infinite when not falling or nothing is below.
    /// </summary>
    private void UpdateLandingPrediction()
    {
        float fallSpeed = -Velocity.Y;
        if (Medium != MovementMedium.Air || fallSpeed <= 0f)
        {
            TimeToLand = float.PositiveInfinity;
            return;
        }

        // This is the distance covered in one second of fall: v·1 + ½·g·1². With v = 5 and g = 9.8
        // the ray reaches 9.9 m, so a hit predicts at most about one second.
        float lookAhead = fallSpeed * 1f + 0.5f * _gravity;
        // Starting 0.1 above the feet keeps the ray from beginning below a floor the body rests
        // on.
        Vector3 from = GlobalPosition + Vector3.Up * 0.1f;
        var query = PhysicsRayQueryParameters3D.Create(from, from + Vector3.Down * lookAhead, CollisionMask,
            new Godot.Collections.Array<Rid> { GetRid() });
        Godot.Collections.Dictionary hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
        if (hit.Count == 0)
        {
            TimeToLand = float.PositiveInfinity;
            return;
        }

        float height = Mathf.Max(0f, GlobalPosition.Y - ((Vector3)hit["position"]).Y);
        // Solves h = v·t + ½·g·t² for t. With v = 5, h = 3 and g = 9.8 this gives (√83.8 − 5) /
        // 9.8 ≈ 0.42 s.
        TimeToLand = (Mathf.Sqrt(fallSpeed * fallSpeed + 2f * _gravity * height) - fallSpeed) / _gravity;
    }

    /// <summary>
    /// Turns the rig. Attacks, charges and a raised gun turn it toward the camera heading;
    /// otherwise it turns toward the camera or toward the wish direction.
    /// </summary>
    private void UpdateFacing(Basis cameraBasis, Vector3 wish, float dt)
    {
        if (_model == null)
        {
            return;
        }

        float target;
        float targetMax;

        if (IsAttacking || IsCharging || GunRaised)
        {
            // Action tier: face the camera heading.
            float cameraYaw = Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
            // Turning during actions runs 1.5 times faster than normal turning.
            float actionMax = Mathf.DegToRad(TurnSpeed * 1.5f) * dt;
            _modelYaw = RotateToward(_modelYaw, cameraYaw, actionMax);

            Vector3 rotation = _model.Rotation;
            // The offset is applied to the node only; _modelYaw stays offset-free.
            rotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
            _model.Rotation = rotation;
            return;
        }

        if (Facing == FacingMode.Camera)
        {
            target = Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
        }
        else
        {
            // With no wish direction the rig keeps its last heading.
            if (wish.LengthSquared() <= 0.0001f)
            {
                return;
            }
            // This is the yaw whose forward points along the wish direction.
            target = Mathf.Atan2(-wish.X, -wish.Z);
        }

        targetMax = Mathf.DegToRad(TurnSpeed) * dt;
        _modelYaw = RotateToward(_modelYaw, target, targetMax);

        Vector3 finalRotation = _model.Rotation;
        finalRotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
        _model.Rotation = finalRotation;
    }

    /// <summary>
    /// Casts the camera's forward ray and returns the first hit, or the ray's end point if it
    /// hits nothing.
    /// </summary>
    public Vector3 GetAimPoint(float maxDistance = 500f, uint collisionMask = 1)
    {
        Camera3D camera = GetViewport()?.GetCamera3D();
        if (camera == null)
            return GlobalPosition - GlobalTransform.Basis.Z * maxDistance;

        Vector3 from = camera.GlobalPosition;
        Vector3 direction = -camera.GlobalTransform.Basis.Z;
        Vector3 to = from + direction * maxDistance;

        PhysicsDirectSpaceState3D space = GetWorld3D()?.DirectSpaceState;
        if (space == null)
            return to;

        var query = PhysicsRayQueryParameters3D.Create(from, to, collisionMask,
            new Godot.Collections.Array<Rid> { GetRid() });
        Godot.Collections.Dictionary hit = space.IntersectRay(query);

        return hit.Count > 0 ? (Vector3)hit["position"] : to;
    }

    private static float RotateToward(float from, float to, float maxStep)
    {
        // Wrapping to [−π, π] picks the shorter way: from 170° toward −170° the step is +20°, not
        // −340°. The result itself is not wrapped.
        float delta = Mathf.Wrap(to - from, -Mathf.Pi, Mathf.Pi);
        return from + Mathf.Clamp(delta, -maxStep, maxStep);
    }

    private bool Pressed(string action)
    {
        return InputEnabled && Input.IsActionPressed(action);
    }

    private bool JustPressed(string action)
    {
        return InputEnabled && Input.IsActionJustPressed(action);
    }

    private Vector2 MoveAxis()
    {
        if (!InputEnabled)
        {
            return Vector2.Zero;
        }
        return Input.GetVector("move_left", "move_right", "move_forward", "move_back");
    }

    /// <summary>
    /// Sets the rig's facing directly.
    /// </summary>
    public void SetFacing(float modelYaw)
    {
        _modelYaw = modelYaw;
        if (_model == null)
        {
            _model = GetNodeOrNull<Node3D>(ModelPath);
        }
        if (_model == null)
        {
            return;
        }
        Vector3 rotation = _model.Rotation;
        rotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
        _model.Rotation = rotation;
    }

    /// <summary>
    /// Applies the network state to the local model directly, bypassing the local physics
    /// simulation.
    /// </summary>
    public void ApplyNetworkState(
        Vector3 position,
        float modelYaw,
        Vector3 velocity,
        MovementMedium medium,
        bool grounded,
        bool sprinting,
        bool crouching,
        bool wading)
    {
        GlobalPosition = position;
        Velocity = velocity;
        Medium = medium;
        IsSprinting = sprinting;
        IsCrouching = crouching;
        IsWading = wading;
        Vector3 planarVelocity = new(velocity.X, 0f, velocity.Z);
        float speed = planarVelocity.Length();
        // Walk and jog split halfway between WalkSpeed and RunSpeed; with 2 and 5 the split is
        // 3.5. Speeds of 0.01 or less count as standing.
        IsWalking = !crouching && !sprinting && speed > 0.01f
            && speed < (RunSpeed + WalkSpeed) * 0.5f;
        IsJogging = !crouching && !sprinting && speed >= (RunSpeed + WalkSpeed) * 0.5f;
        // Transitions approximated from the sampled state alone; one call is one presented
        // frame, so they hold for exactly one visual update.
        JumpedThisFrame = medium == MovementMedium.Air && _wasGrounded;
        // Entering water never counts as a landing.
        LandedThisFrame = grounded && !_wasGrounded && medium != MovementMedium.Water;
        _wasGrounded = grounded;
        TimeToLand = float.PositiveInfinity;
        _modelYaw = modelYaw;
        if (_model != null)
        {
            Vector3 rotation = _model.Rotation;
            rotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
            _model.Rotation = rotation;
        }
        // This is the rig's forward for this yaw, pitched by AimPitch around its right axis (cos,
        // 0, −sin).
        Vector3 localAim = new Vector3(-Mathf.Sin(_modelYaw), 0f, -Mathf.Cos(_modelYaw))
            .Rotated(new Vector3(Mathf.Cos(_modelYaw), 0f, -Mathf.Sin(_modelYaw)), AimPitch);
        ViewDirection = localAim.Normalized();
        PublishAnimationState();

        // No frame delta comes with a network sample, so the physics step length is used.
        float dt = (float)GetPhysicsProcessDeltaTime();
        UpdateAttack(dt);
        StepRemoteFirearm(dt);
        // Carry the highest fall speed seen while airborne so the footstep stream gets the
        // touchdown depth.
        float fallSpeed = Mathf.Max(_proxyFallSpeed, -velocity.Y);
        UpdateFootsteps(dt, grounded, fallSpeed);
        // The carried peak resets on touchdown, after the footstep stream has used it.
        _proxyFallSpeed = grounded ? 0f : fallSpeed;
        UpdateWaterFX(dt);
    }

    /// <summary>
    /// The planar speed and model-relative velocity used by the animation tree.
    /// </summary>
    private void PublishAnimationState()
    {
        Vector3 planarVelocity = new(Velocity.X, 0f, Velocity.Z);
        PlanarSpeed = planarVelocity.Length();
        Vector3 local = planarVelocity.Rotated(Vector3.Up, -_modelYaw);
        LocomotionBlend = new Vector2(
            local.X,
            -local.Z);
    }

    /// <summary>
    /// Creates the hand attach point: a bone attachment on the RightHand bone with an offset
    /// node the held item is seated under.
    /// </summary>
    public void SetupWeaponSocket()
    {
        // An existing socket or a missing rig makes this a no-op, so the socket is built once.
        if (_socketOffset != null || _model == null)
        {
            return;
        }

        _skeleton = _model.FindChild("GeneralSkeleton", recursive: true)
                        as Skeleton3D
                    ?? _model.FindChild("Skeleton3D", recursive: true) as Skeleton3D;
        if (_skeleton == null)
        {
            return;
        }
        // Footsteps are bound even when there is no RightHand bone and no socket gets made.
        _footstepDetector.Bind(_skeleton);

        if (_skeleton.FindBone("RightHand") < 0)
        {
            return;
        }

        _weaponAttachment = new BoneAttachment3D
        {
            Name = "WeaponAttachment",
            BoneName = "RightHand"
        };
        _skeleton.AddChild(_weaponAttachment);

        _socketOffset = new Node3D { Name = "SocketOffset" };
        _weaponAttachment.AddChild(_socketOffset);
        ApplySocketTransform();
    }

    /// <summary>
    /// Seats the held item in the grip: a light, a firearm or any other item, per body type.
    /// </summary>
    public void ApplySocketTransform()
    {
        if (_socketOffset == null)
        {
            return;
        }

        Vector3 handler = HoldingLight
            ? new Vector3(105f, -60f, -495f)
            : new Vector3(0f, 0f, -90f);
        Vector3 femalePos = HoldingLight
            ? new Vector3(0.1f, 0.08f, 0.04f)
            : new Vector3(0.02f, 0.075f, -0.012f);
        Vector3 malePos = HoldingLight
            ? new Vector3(0.1f, 0.08f, 0.04f)
            : new Vector3(0.01f, 0.085f, -0.01f);
        // A firearm overrides both the light and default seating, with one position for both
        // bodies.
        if (HoldingFirearm)
        {
            (handler, femalePos, malePos) = (PistolSocketDegrees, PistolSocketPosition, PistolSocketPosition);
        }
        // Only the position differs by body type; the rotation is shared.
        if (Body == BodyType.Female)
        {
            _socketOffset.Position = femalePos;
            _socketOffset.RotationDegrees = handler;
        }
        else
        {
            _socketOffset.Position = malePos;
            _socketOffset.RotationDegrees = handler;
        }
    }

    /// <summary>The worn-outfit key.</summary>
    public string WornKey => _model != null ? 
        Outfit.For(_model) switch {var s when s != null => s.WornKey,
        _ => string.Empty,} : string.Empty;

    /// <summary>
    /// Puts items on the figure. Resolves the rig lazily, since it may not be found yet.
    /// </summary>
    public void Dress(IEnumerable<string> itemIds)
    {
        if (_model == null)
        {
            _model = GetNodeOrNull<Node3D>(ModelPath);
        }
        if (_model != null)
        {
            CharacterModel.Wear(_model, itemIds);
        }
    }

    /// <summary>
    /// Reconciles the socketed scene with the player's selected carried item.
    /// </summary>
    public void UpdateHeldWeapon(ItemStack stack)
    {
        if (_socketOffset == null)
        {
            SetupWeaponSocket();
            if (_socketOffset == null)
            {
                return;
            }
        }

        // A null stack maps to the empty id, the same as an empty hand.
        string itemId = stack?.ItemId ?? string.Empty;

        // Damage is refreshed on every call, even when the scene is kept.
        if ((stack != null) && !stack.IsEmpty)
        {
            // The item's own damage figure, or bare-hand damage when it has none.
            _heldWeaponDamage = stack.Definition.Damage > 0f ? stack.Definition.Damage :
                    5f;
        }
        else
        {
            _heldWeaponDamage = 5f;
        }
        // An empty hand has no instance, so it never takes this shortcut.
        if ((itemId == _currentHeldItemId) && (_heldWeaponInstance != null))
        {
            _heldStack = stack;
            RefreshMagazineVisuals();
            return;
        }

        if (_heldWeaponInstance != null)
        {
            // QueueFree removes the node at the end of the frame. Clearing the field now lets a
            // new instance take its place immediately.
            _heldWeaponInstance.QueueFree();
            _heldWeaponInstance = null;
        }
        _currentHeldItemId = itemId;
        // This is reset before AttachHeldLight decides it again; paths that return early leave it
        // false.
        HoldingLight = false;

        if ((stack == null) || stack.IsEmpty)
        {
            OnHeldItemChanged(null);
            ApplySocketTransform();
            return;
        }

        // Prefer the item's scene, then its model.
        ItemDefinition definition = stack.Definition;
        // The scene path wins over the model path, and each counts only if the resource exists.
        string path = definition.ScenePath.Length > 0 && ResourceLoader.Exists(definition.ScenePath)
            ? definition.ScenePath
            : definition.ModelPath.Length > 0 && ResourceLoader.Exists(definition.ModelPath)
                ? definition.ModelPath
                : string.Empty;
        if (path.Length == 0)
        {
            // Without a visual the change is still announced, but no light is attached.
            OnHeldItemChanged(stack);
            return;
        }

        PackedScene scene = ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse);
        if (scene == null)
        {
            OnHeldItemChanged(stack);
            return;
        }

        _heldWeaponInstance = scene.Instantiate<Node3D>();
        _heldWeaponInstance.Name = "HeldWeapon";
        _socketOffset.AddChild(_heldWeaponInstance);
        // Areas inside the held copy neither detect nor are detected. owned = false also includes
        // nodes from the instanced scene.
        foreach (Node childNode in _heldWeaponInstance.FindChildren("*", "Area3D", true, false))
        {
            if (childNode is Area3D childArea)
            {
                childArea.Monitoring = false;
                childArea.Monitorable = false;
            }
        }

        // Grip alignment: slide the whole instance so its grip point sits at the hand
        // socket origin.
        Node3D grip = _heldWeaponInstance.FindChild("Handle", recursive: true) as Node3D
                        
                        ?? _heldWeaponInstance.FindChild("Grip", recursive: true) as Node3D
                        
                        ?? _heldWeaponInstance.FindChild("GripPoint", recursive: true) as Node3D;
        // Handle is searched first, then Grip, then GripPoint. If none is found the scene keeps
        // its own transform.
        if (grip != null)
        {
            Transform3D gripWorld = Transform3D.Identity;
            Node nodeCursor = grip;
            // Composes local transforms from the grip up to, but not including, the instance root.
            // The parent goes on the left, so the product is the grip's pose in the root's space.
            while (nodeCursor != null && nodeCursor != _heldWeaponInstance)
            {
                if (nodeCursor is Node3D node3D)
                {
                    gripWorld = node3D.Transform * gripWorld;
                }
                nodeCursor = nodeCursor.GetParent();
            }
            // The inverse of the grip's pose relative to the instance root moves the grip onto the
            // socket origin and aligns its axes with the socket. It replaces any transform the
            // scene root carried: a grip at (0, -0.1, 0) puts the instance at (0, 0.1, 0).
            _heldWeaponInstance.Transform = gripWorld.AffineInverse();
        }

        // The change is announced before AttachHeldLight sets HoldingLight and reseats the socket.
        OnHeldItemChanged(stack);
        AttachHeldLight(stack.Definition);
    }

    /// <summary>
    /// Gives a light-emitting held item (tagged fire or light) its own flame.
    /// </summary>
    private void AttachHeldLight(ItemDefinition def)
    {
        if (_heldWeaponInstance == null)
        {
            return;
        }
        bool isLight = false;
        foreach (string tag in def.Tags)
        {
            // Tags match exactly and case-sensitively.
            if (tag == "fire" || tag == "light")
            {
                isLight = true;
                break;
            }
        }
        HoldingLight = isLight;
        // The socket is reseated after HoldingLight is set, since a light uses a different grip.
        ApplySocketTransform();

        if (!isLight)
        {
            return;
        }

        // A carried light never casts shadows; the flame sits slightly above the scene origin.
        DisableShadows(_heldWeaponInstance);
        TorchFlame flame = new()
        {
            Name = "HeldFlame",
            Position = new Vector3(0f, 0.24f, 0f)
        };
        _heldWeaponInstance.AddChild(flame);
    }

    /// <summary>
    /// Shadow casting off, recursively.
    /// </summary>
    private static void DisableShadows(Node root)
    {
        // FindChildren returns only descendants, so the root is checked on its own.
        if (root is GeometryInstance3D mesh)
        {
            mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }
        foreach (Node found in root.FindChildren("*", "GeometryInstance3D", true, false))
        {
            if (found is GeometryInstance3D child)
            {
                child.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            }
        }
    }

    #region Combat

    /// <summary>Melee controls provisioned at runtime.</summary>
    private static void EnsureCombatActions()
    {
        // The action is added only when missing, so one defined in the project keeps its bindings
        // and repeat calls add nothing.
        if (!InputMap.HasAction("attack"))
        {
            // attack = left-click.
            InputMap.AddAction("attack", 0.2f);
            InputEventMouseButton attackButton = new() { ButtonIndex = MouseButton.Left };
            InputMap.ActionAddEvent("attack", attackButton);
        }
    }

    /// <summary>
    /// Advances the held/charge state machine from raw input.
    ///
    /// held = is the attack button still down. pressedThisFrame = its initial edge. While held
    /// past <see cref="HoldThreshold"/> the swing charges up (Charging); releasing then throws
    /// the heavy chop. A quick tap is a light slash.
    /// </summary>
    public void StepAttackInput(bool pressedThisFrame, bool held, float dt)
    {
        // Outside water the reason is empty, so cancelling a charge stays silent.
        if (Medium is MovementMedium.Water or MovementMedium.Climbing || !InputEnabled || IsDead)
        {
            if (IsAttacking)
            {
                CancelAttack(Medium == MovementMedium.Water ? "in the water" : "");
            }
            CancelCharge(Medium == MovementMedium.Water ? "in the water" : "");
            // CancelCharge leaves a Pending press alone, so it is cleared here.
            _hold = HoldPhase.None;
            return;
        }
        if (IsAttacking)
        {
            return; // presses never preempt a running swing.
        }

        // Staggered: can't start new press/hold input until recovered.
        if (_staggerTimer > 0f)
        {
            return;
        }

        // The press frame only enters Pending; hold time starts counting on the next frame.
        if (pressedThisFrame)
        {
            // Building placement wins: a buildable is never swung and never consumed.
            // A consumable is used; anything else starts a press that may become a charge.
            if (SelectedItemIsBuildable(out ItemStack buildable))
            {
                TryPlace();
                return;
            }
            PlayerInventory bag = Bag;
            if (bag?.SelectedStack?.Definition.IsConsumable == true)
            {
                // Using a consumable starts no press, so it never becomes a charge.
                bag.Perform(InventoryOp.Use, SelectedSlot, default, 0);
            }
            else
            {
                _hold = HoldPhase.Pending;
                _holdTime = 0f;
            }
            return;
        }

        switch (_hold)
        {
            case HoldPhase.Pending:
                if (!held)
                {
                    // Released before the hold threshold: a light slash.
                    _hold = HoldPhase.None;
                    TryAttack();
                }
                else
                {
                    _holdTime += dt;
                    if (_holdTime >= HoldThreshold)
                    {
                        // BeginCharge may refuse for lack of stamina and drop back to None.
                        BeginCharge();
                    }
                }
                break;
            case HoldPhase.Charging:
                if (!held)
                {
                    ReleaseHeavy();
                    break;
                }
                if (_vitals == null)
                {
                    _vitals = GetNodeOrNull<PlayerVitals>("Vitals");
                }
                // The charge rises from 0 to 1 over HeldChargeTime. With 0.8 s at 60 steps per
                // second it gains about 0.021 per step and is full after 48 steps. A charge time
                // of zero fills it on the first step.
                _charge = Mathf.Min(1f, _charge + dt / HeldChargeTime());
                // Drain is per second. Without a Vitals node the charge never runs out.
                _vitals?.ConsumeStamina(ChargeStaminaDrain * dt);
                if (_vitals != null && _vitals.CurrentStamina <= 0f)
                {
                    CancelCharge("out of stamina");
                }
                break;
        }
    }

    /// <summary>True when stamina is present enough to start a weapon swing.</summary>
    private bool HasStaminaFor(float cost)
    {
        if (_vitals == null)
        {
            _vitals = GetNodeOrNull<PlayerVitals>("Vitals");
        }
        // No Vitals node means no limit. Otherwise stamina must be positive and at least half the
        // cost, so a 12-point chop needs 6.
        return _vitals == null || _vitals.CurrentStamina > 0f && _vitals.CurrentStamina >=
        cost * 0.5f;
    }

    /// <summary>Holds the attack past the threshold: stop and wind up the heavy chop.</summary>
    private void BeginCharge()
    {
        // Starting the charge needs only half the heavy cost, but releasing it needs all of it.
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

    /// <summary>Releases the heavy chop if there is stamina enough to throw it.</summary>
    private void ReleaseHeavy()
    {
        _hold = HoldPhase.None;
        if (_vitals == null)
        {
            _vitals = GetNodeOrNull<PlayerVitals>("Vitals");
        }
        // The full cost is required and paid here. StartAttack skips payment for step 2 so it is
        // not taken twice.
        if (_vitals != null && _vitals.CurrentStamina < HeavyStaminaCost)
        {
            _charge = 0f;
            ChargeCancelled?.Invoke("out of stamina");
            GD.Print("[combat] heavy attack called off: not enough stamina to throw it");
            return;
        }
        _vitals?.ConsumeStamina(HeavyStaminaCost);
        StartAttack(2);
    }

    /// <summary>Cancels a charging heavy attack.</summary>
    public void CancelCharge(string reason)
    {
        // Only a Charging hold is affected, and an empty reason cancels silently.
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

    /// <summary>The held item's configured charge time, or the default.</summary>
    private float HeldChargeTime()
    {
        ItemStack stack = GetNodeOrNull<PlayerInventory>("Inventory")?.SelectedStack;
        // An empty hand charges over 0.8 s.
        return (stack == null) || stack.IsEmpty ? 0.8f : stack.Definition.
                ChargeTime;
    }

    /// <summary>Knockback: physics impulse, stagger, and loss of the swing or charge.</summary>
    public void ApplyKnockback(Vector3 impulse)
    {
        // A negligible impulse is ignored entirely, stagger included.
        if (impulse.LengthSquared() < 0.0001f)
        {
            return;
        }
        // Impulses add up until consumed.
        _pendingKnockback += impulse;
        // Only the horizontal part decides the stagger and whether a charge breaks.
        float horizontal = new Vector2(impulse.X, impulse.Z).Length();
        // Max keeps a weaker hit from shortening a stagger already running.
        _staggerTimer = Mathf.Max(_staggerTimer,
                Knockback.StaggerFor(horizontal) *
                0.6f);
        // Any knockback ends a swing, but a charge breaks only at ChargeBreakShove or above.
        if (IsAttacking)
        {
            CancelAttack("knocked back");
        }
        if (horizontal >= ChargeBreakShove)
        {
            CancelCharge("knocked off balance");
        }
    }

    /// <summary>
    /// Aborts an in-progress attack and any held charge, clearing the attack and charge timing
    /// state. Idempotent.
    /// </summary>
    public void CancelAttack(string reason = "")
    {
        bool swinging = IsAttacking;
        // A Pending press counts as charging here.
        bool charging = IsCharging || _hold != HoldPhase.None;
        if (!swinging && !charging)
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
        if (charging)
        {
            // CancelCharge only acts while _hold is still Charging, so it must run before _hold is
            // reset below. An empty reason becomes "attack cancelled" here, so the charge event
            // still fires.
            CancelCharge(reason.Length > 0 ? reason : "attack cancelled");
        }
        _hold = HoldPhase.None;
        _holdTime = 0f;
        if (reason.Length > 0 && swinging)
        {
            GD.Print("[combat] melee attack cancelled: " + reason);
        }
    }

    private int GetNextAttackStep()
    {
        if (_comboTimer > 0f && _lastAttackComboStep >= 0)
        {
            // Light steps alternate 0, 1, 0 while the window is open. After a heavy the last step
            // is −1, so the next starts at 0.
            return _lastAttackComboStep == 0 ? 1 : 0;
        }
        return 0;
    }

    /// <summary>
    /// Press intent: start the next light attack of the combo immediately.
    /// </summary>
    public void TryAttack()
    {
        if (IsAttacking || _staggerTimer > 0f)
        {
            return;
        }
        int step = GetNextAttackStep();
        // A mining tool aimed at a dig point always uses step 1.
        if (HoldingAMiningTool() && TryGetDigPoint(out var _))
        {
            step = 1;
        }
        float costs = step switch
        {
            1 => 12f,
            2 => HeavyStaminaCost,
            _ => 8f,
        };
        if (!HasStaminaFor(costs))
        {
            GD.Print("[combat] attack cancelled: out of stamina");
            return;
        }
        StartAttack(step);
    }

    private void StartAttack(int step)
    {
        // The previous swing's combo window closes here; UpdateAttack reopens it when this swing
        // ends.
        _comboTimer = 0f;
        _lastAttackComboStep = -1;
        BeginSwing(step);
        FaceCamera();
        if (step != 2)
        {
            if (_vitals == null)
            {
                _vitals = GetNodeOrNull<PlayerVitals>("Vitals");
            }
            // These amounts must match the costs checked in TryAttack.
            _vitals?.ConsumeStamina(step == 0
                    ? 8f
                    : 12f);
        }
    }

    /// <summary>
    /// A remote player's swing, replayed from network state.
    /// </summary>
    public void PlayRemoteSwing(int step, float modelYaw)
    {
        _modelYaw = modelYaw;
        if (_model != null)
        {
            Vector3 rotation = _model.Rotation;
            rotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
            _model.Rotation = rotation;
        }
        // Out-of-range steps are clamped to 0..2. A remote swing pays no stamina and keeps the
        // received yaw.
        BeginSwing(Mathf.Clamp(step, 0, 2));
    }

    /// <summary>Shared strike-window initialization for slash and charged release.</summary>
    private void BeginSwing(int step)
    {
        _attackComboStep = step;
        // Step 1 uses the chop timing; step 2 replaces it below.
        _attackDuration = step == 0 ? SlashDuration : ChopDuration;
        _attackTimer = _attackDuration;
        _attackElapsed = 0f;
        _attackComboQueued = false;
        _attackIndex += 1;
        _struckTargetsThisAttack.Clear();
        if (step == 2)
        {
            // The heavy resumes from the charge pose.
            _attackElapsed = ChargePoseTime;
            _attackDuration = HeavyEnd;
            // With ChargePoseTime 0.3 and HeavyEnd 1.0, 0.7 s remains to run.
            _attackTimer = _attackDuration - _attackElapsed;
        }
        else
        {
            // A heavy keeps its charge until UpdateAttack ends the swing.
            _charge = 0f;
        }
        Sfx.Play(step == 2 ? SfxCue.WeaponHeavy : SfxCue.WeaponSlash,
                GlobalPosition + Vector3.Up * 1.2f);
    }

    /// <summary>
    /// Snaps the body to the camera heading at the moment of an attack.
    /// </summary>
    private void FaceCamera()
    {
        Basis cameraBasis = GetCameraBasis();
        Vector3 forward = Flatten(-cameraBasis.Z);
        // Looking nearly straight up or down leaves no horizontal forward, so the previous yaw is
        // kept.
        if (forward.LengthSquared() > 0.0001f)
        {
            _modelYaw = Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
            if (_model != null)
            {
                Vector3 rotation = _model.Rotation;
                rotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
                _model.Rotation = rotation;
            }
        }
    }

    /// <summary>
    /// Advances the active attack and its combo window. Runs the melee hit test while the
    /// current step's strike window is open; a finished light attack opens the combo window.
    /// </summary>
    public void UpdateAttack(float dt)
    {
        // The combo window counts down even with no swing running; when it closes the last step is
        // forgotten.
        if (_comboTimer > 0f)
        {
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
        // Damage window per combo step.
        float strikeStart;
        switch (_attackComboStep)
        {
            case 0:
                strikeStart = SlashHitStart;
                break;
            case 2:
                strikeStart = HeavyHitStart;
                break;
            default:
                strikeStart = ChopHitStart;
                break;
        }
        float strikeEnd;
        switch (_attackComboStep)
        {
            case 0:
                strikeEnd = SlashHitEnd;
                break;
            case 2:
                strikeEnd = HeavyHitEnd;
                break;
            default:
                strikeEnd = ChopHitEnd;
                break;
        }
        // Both ends are inclusive, and the hit test runs on every step inside the window.
        if (_attackElapsed >= strikeStart && _attackElapsed <= strikeEnd)
        {
            PerformMeleeHitTest();
        }
        if (_attackTimer <= 0f)
        {
            _attackComboQueued = false;
            if (_attackComboStep == 2)
            {
                _charge = 0f; // the heavy ends the combo.
                _lastAttackComboStep = -1;
                _comboTimer = 0f;
                return;
            }
            _lastAttackComboStep = _attackComboStep;
            // A finished light swing leaves 0.5 s to press into the next step.
            _comboTimer = 0.5f;
        }
    }

    /// <summary>True while a placeable item is primed in hand.</summary>
    private bool SelectedItemIsBuildable(out ItemStack stack)
    {
        var bag = GetNodeOrNull<PlayerInventory>("Inventory");
        stack = bag?.SelectedStack;
        return stack != null && !stack.IsEmpty && stack.Definition.IsBuildable;
    }

    /// <summary>
    /// Where would a placed piece go — ray from the camera against terrain and already-placed
    /// pieces, kept within reach of the player; never below the heightfield when the ray hits
    /// something other than a build piece. Returns false (place nothing) when the point is out
    /// of reach or the aim finds no ground.
    /// </summary>
    private bool TryGetPlacementPoint(out Vector3 point)
    {
        Camera3D camera = GetViewport()?.GetCamera3D();
        if (camera == null)
        {
            point = default;
            return false;
        }

        Vector3 from = camera.GlobalPosition;
        Vector3 direction = -camera.GlobalTransform.Basis.Z;
        Vector3 to = from + direction * 100f;
        // Reach is 5 m, compared squared.
        const float reachSquared = 25f;

        PhysicsDirectSpaceState3D space = GetWorld3D()?.DirectSpaceState;
        if (space != null)
        {
            // Terrain and build piece layers.
            const uint layers = 65u;
            var query = PhysicsRayQueryParameters3D.Create(from, to, layers,
                    new Godot.Collections.Array<Rid> { GetRid() });
            Godot.Collections.Dictionary hit = space.IntersectRay(query);
            if (hit.Count > 0)
            {
                Vector3 surface = (Vector3)hit["position"];
                // A hit beyond reach fails outright, without trying the heightfield fallback.
                if (surface.DistanceSquaredTo(GlobalPosition) <= reachSquared)
                {
                    WorldRuntime runr = WorldRuntime.Current;
                    // Only non-build surfaces are lifted to the heightfield. A hit on a build
                    // piece keeps its exact point.
                    if (runr != null && hit.TryGetValue("collider", out Variant colliderV)
                        && !(colliderV.AsGodotObject() is BuildPiece))
                    {
                        float ground = runr.HeightAt(surface.X, surface.Z);
                        surface.Y = Mathf.Max(surface.Y, ground); // never place inside a slope
                    }
                    point = surface;
                    return true;
                }
                point = default;
                return false;
            }
        }

        // Nothing hit along the ray — fall back to intersecting the heightfield surface,
        // still within reach.
        if (direction.Y < -0.05f)
        {
            WorldRuntime run = WorldRuntime.Current;
            if (run != null)
            {
                // Start from the distance along the ray down to the player's foot height, then
                // refine three times against the terrain height under each probe. With the camera
                // 2 m above the feet and direction.Y = −0.5, the first guess is 4.
                float t = (from.Y - GlobalPosition.Y) / -direction.Y;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 probe = from + direction * t;
                    float ground = run.HeightAt(probe.X, probe.Z);
                    t = (from.Y - ground) / -direction.Y;
                }
                Vector3 candidate = from + direction * t;
                // The result sits exactly on the heightfield.
                candidate.Y = run.HeightAt(candidate.X, candidate.Z);

                if (candidate.DistanceSquaredTo(GlobalPosition) <= reachSquared)
                {
                    point = candidate;
                    return true;
                }
            }
        }

        point = default;
        return false;
    }

    /// <summary>
    /// Requests placing the selected building item at the looked-at ground.
    /// </summary>
    private void TryPlace()
    {
        if (!SelectedItemIsBuildable(out ItemStack stack) || stack == null)
        {
            return;
        }
        if (!TryGetPlacementPoint(out var point))
        {
            return;
        }
        // The piece takes the body's current heading as its rotation.
        GetNodeOrNull<PlayerInventory>("Inventory")?.RequestPlace(point, _modelYaw);
    }
    #endregion

}
