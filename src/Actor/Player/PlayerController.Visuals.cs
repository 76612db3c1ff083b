using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController
{
    public void ApplySocketTransform()
    {
        if (_socketOffset == null)
            return;

        // One hand per weapon class: a bow belongs in the left, everything
        // else in the right.
        string want = HoldingBow ? "LeftHand" : "RightHand";
        if (_weaponAttachment != null && _weaponAttachment.BoneName != want)
            _weaponAttachment.BoneName = want;

        // A bow takes the socket frame BowPose rigs for the skeleton rather
        // than the right-hand numbers. Others keep the numbers below.
        if (HoldingBow && _skeleton != null)
        {
            var socket = BowPose.SocketIn(_skeleton);
            // Falls through to the fixed numbers when BowPose yields no frame for this skeleton.
            if (socket.HasValue)
            {
                _socketOffset.Transform = socket.Value;
                return;
            }
        }

        var degrees = HoldingLight
            ? new Vector3(105f, -60f, -495f)
            : new Vector3(0f, 0f, -90f);
        var femalePosition = HoldingLight
            ? new Vector3(0.100f, 0.080f, 0.040f)
            : new Vector3(0.020f, 0.075f, -0.012f);
        var malePosition = HoldingLight
            ? new Vector3(0.100f, 0.080f, 0.040f)
            : new Vector3(0.010f, 0.085f, -0.010f);
        if (HoldingFirearm)
        {
            degrees = Hold.SocketDegrees;
            // A firearm without a female position uses the shared one.
            femalePosition = Hold.FemaleSocketPosition ?? Hold.SocketPosition;
            malePosition = Hold.SocketPosition;
        }
        else if (HoldingFuelCan)
        {
            // A fuel can leans forward with the pour tilt.
            degrees = new Vector3(
                    -12f + _pourTilt * 58f,
                    18f,
                    -82f - _pourTilt * 24f);
            femalePosition = new Vector3(0.050f, 0.140f, 0.040f);
            malePosition = new Vector3(0.050f, 0.160f, 0.040f);
        }
        else if (HoldingMatches)
        {
            // A box of matches: flat across the fingers, kept to the palm side.
            degrees = new Vector3(10f, 15f, -75f);
            femalePosition = new Vector3(0.025f, 0.070f, 0.015f);
            malePosition = new Vector3(0.025f, 0.080f, 0.015f);
        }
        // Any body type other than Female takes the male position.
        _socketOffset.Position = Body == Zalteno.Core.App.BodyType.Female
            ? femalePosition
            : malePosition;
        _socketOffset.RotationDegrees = degrees;
    }

    /// <summary>
    /// The dressed silhouette, for the net to carry. The off-hand item rides
    /// along, appended after a comma.
    /// </summary>
    public string WornKey
    {
        get
        {
            Outfit outfit = _model != null ? Outfit.For(_model) : null;
            string body = outfit != null ? outfit.WornKey : string.Empty;
            // Example: body "a,b" and off hand "x" give "a,b,x". An empty body gives "x", and no
            // off hand leaves the body unchanged.
            return OffHandItemId.Length > 0
                ? body.Length > 0 ? body + "," + OffHandItemId : OffHandItemId
                : body;
        }
    }

    /// <summary>
    /// Dress the model in its silhouette — character creation, or a remote
    /// peer catching up with one. The off hand is dressed first.
    /// </summary>
    public void Dress(System.Collections.Generic.IEnumerable<string> itemIds)
    {
        // Materialised once because both the off hand and the model read the ids. A lazy sequence
        // would otherwise be enumerated twice.
        itemIds = System.Linq.Enumerable.ToList(itemIds);
        DressOffHand(itemIds);
        _model ??= GetNodeOrNull<Node3D>(ModelPath);
        if (_model != null)
        {
            CharacterModel.Wear(_model, itemIds);
            // Re-applied so a freshly worn model takes the current first-person state.
            if (_isFirstPersonVisuals)
                SetFirstPersonVisuals(true);
        }
    }

    /// <summary>
    /// Turn the bag's selected slot into what the hands hold. A light
    /// source adds a flame. Resolution is by path: the item's scene, else
    /// its model.
    /// </summary>
    public void UpdateHeldWeapon(ItemStack stack)
    {
        string id = stack != null && !stack.IsEmpty ? stack.ItemId : string.Empty;
        string prevId = _currentHeldItemId;
        _currentHeldItemId = id;

        if (stack != null && !stack.IsEmpty)
            _heldWeaponDamage = stack.Definition.Damage > 0f ? stack.Definition.Damage : 5f;
        else
            _heldWeaponDamage = 5f;

        // SetupWeaponSocket normally runs from _Ready; if it has not, the
        // socket is set up lazily here. Without a socket the held stack is
        // still recorded, since the slot is the character's either way.
        if (_socketOffset == null)
        {
            SetupWeaponSocket();
            // Without a socket the stack is still recorded and announced, and no visuals are
            // built.
            if (_socketOffset == null) { _heldStack = (stack != null && !stack.IsEmpty) ? stack : null; OnHeldItemChanged(_heldStack); return; }
        }

        string prevMods = _heldMods;
        _heldMods = stack != null && !stack.IsEmpty ? stack.Mods : string.Empty;
        // Same item with the same mods and a live instance keeps the drawn weapon. A mods change
        // with the same id falls through and rebuilds it.
        if (id.Length > 0 && id == prevId && _heldMods == prevMods && _heldWeaponInstance != null)
        {
            // Bag operations keep the drawn weapon; resolving models here
            // would reload resources while the hands are moving.
            _heldStack = stack;
            RefreshMagazineVisuals();
            return;
        }

        // Whatever was drawn was another item's business. Its animation is
        // not keyed to this one and must not outlive it.
        if (id != prevId)
            CancelAttack("swapped held item");

        if (_heldWeaponInstance != null)
        {
            _heldWeaponInstance.QueueFree();
            _heldWeaponInstance = null;
        }
        // A flame parented to the socket belongs to the remote path. One under the old instance
        // goes with that instance.
        _socketOffset?.GetNodeOrNull<TorchFlame>("HeldFlame")?.QueueFree();
        // On a simulated body the light flag is recomputed from the new item. Otherwise
        // ApplyRemoteLight owns it.
        if (Simulated)
            HoldingLight = false;

        if (stack == null || stack.IsEmpty)
        {
            OnHeldItemChanged(null);
            ApplySocketTransform();
            return;
        }

        // The scene is preferred over the model, and each is used only if the resource exists.
        string path = stack.Definition.ScenePath.Length > 0
            && ResourceLoader.Exists(stack.Definition.ScenePath)
                ? stack.Definition.ScenePath
                : stack.Definition.ModelPath.Length > 0
                  && ResourceLoader.Exists(stack.Definition.ModelPath)
                    ? stack.Definition.ModelPath
                    : string.Empty;
        // With nothing to show, the light flag is not set, so a simulated body holding such an
        // item is not treated as lit.
        if (path.Length == 0)
        {
            OnHeldItemChanged(stack);
            ApplySocketTransform();
            return;
        }

        var scene = ResourceLoader.Load<PackedScene>(path,
            cacheMode: ResourceLoader.CacheMode.Reuse);
        if (scene == null)
        {
            OnHeldItemChanged(stack);
            ApplySocketTransform();
            return;
        }

        _heldWeaponInstance = scene.Instantiate<Node3D>();
        _heldWeaponInstance.Name = "HeldWeapon";
        ItemSkin.Apply(_heldWeaponInstance);
        _socketOffset?.AddChild(_heldWeaponInstance);
        // The held copy switches its Area3D nodes off, so it neither
        // detects nor is detected while in the hand.
        foreach (Node kid in _heldWeaponInstance.FindChildren("*", "Area3D", true))
        {
            if (kid is Area3D area)
            {
                area.Monitoring = false;
                area.Monitorable = false;
            }
        }
        Node3D grip = _heldWeaponInstance.FindChild("Handle", true) as Node3D
            ?? _heldWeaponInstance.FindChild("Grip", true) as Node3D
            ?? _heldWeaponInstance.FindChild("GripPoint", true) as Node3D;
        if (grip != null)
        {
            var rig = Transform3D.Identity;
            // Walks up from the grip to the item root, excluding the root itself, and composes
            // parent transforms on the left. That gives the grip's pose in the item's own space.
            for (Node n = grip; n != null && n != _heldWeaponInstance; n = n.GetParent())
            {
                if (n is Node3D node3)
                {
                    rig = node3.Transform * rig;
                }
            }
            // The inverse moves the item so its grip lands on the socket origin. It replaces
            // whatever transform the scene root had.
            _heldWeaponInstance.Transform = rig.AffineInverse();
        }
        OnHeldItemChanged(stack);
        AttachHeldLight(stack.Definition);
    }

    private void AttachHeldLight(ItemDefinition def)
    {
        if (_heldWeaponInstance == null)
            return;

        bool isLit = false;
        foreach (var tag in def.Tags)
        {
            if (tag == "light")
            {
                isLit = true;
                break;
            }
        }
        HoldingLight = isLit;
        // Runs for unlit items too, since the light flag may just have been cleared and the socket
        // must drop the light grip.
        ApplySocketTransform();
        if (!isLit)
            return;

        // Only lit items lose their meshes' shadows. The flame casts shadows only on a simulated
        // body.
        DisableShadows(_heldWeaponInstance);

        // The flame sits 24 cm up from the grip.
        var flame = new TorchFlame
        {
            Name = "HeldFlame",
            Position = new Vector3(0f, 0.24f, 0f),
            CastShadows = Simulated
        };
        _heldWeaponInstance.AddChild(flame);
    }

    /// <summary>
    /// What a live server says this body is doing that the model cannot show
    /// from velocity alone. With a bow in hand the charge drives the draw
    /// instead.
    /// </summary>
    public void ApplyRemoteCharge(bool charging, float chargeLevel)
    {
        // With a bow the charge becomes the draw amount and the melee charge is zeroed. Any other
        // item resets the draw.
        if (HoldingBow)
        {
            ApplyRemoteDraw(charging ? chargeLevel : 0f);
            charging = false;
            chargeLevel = 0f;
        }
        else
        {
            ApplyRemoteDraw(0f);
        }
        _remoteCharging = charging;
        _remoteCharge = chargeLevel;
        // A simulated body keeps its own charge value.
        if (!Simulated)
            _charge = chargeLevel;
    }

    public void ApplyRemoteLight(bool holdingLight)
    {
        if (Simulated)
            return;
        bool was = HoldingLight;
        HoldingLight = holdingLight;
        // The socket is re-laid only when the flag actually changed.
        if (was != holdingLight)
            ApplySocketTransform();
        if (holdingLight)
            EnsureRemoteTorchFlame();
        else
            RemoveRemoteTorchFlame();
    }

    private void EnsureRemoteTorchFlame()
    {
        if (_heldWeaponInstance != null)
        {
            if (_heldWeaponInstance.GetNodeOrNull<TorchFlame>("HeldFlame") == null)
            {
                var flame = new TorchFlame
                {
                    Name = "HeldFlame",
                    Position = new Vector3(0f, 0.24f, 0f),
                    CastShadows = false
                };
                _heldWeaponInstance.AddChild(flame);
            }
        }
        else if (_socketOffset != null &&
                 _socketOffset.GetNodeOrNull<TorchFlame>("HeldFlame") == null)
        {
            var flame = new TorchFlame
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
        // Both places are cleared because the flame may sit under the item or under the socket.
        _heldWeaponInstance?.GetNodeOrNull<TorchFlame>("HeldFlame")?.QueueFree();
        _socketOffset?.GetNodeOrNull<TorchFlame>("HeldFlame")?.QueueFree();
    }

    public bool IsFirstPersonVisuals => _isFirstPersonVisuals;

    public bool IsHeadHiddenForWall => _headHiddenForWall;

    public Node3D Model
    {
        get
        {
            _model ??= GetNodeOrNull<Node3D>(ModelPath);
            return _model;
        }
    }

    /// <summary>
    /// The eye position in first person — computed from the Head/Neck skeleton
    /// bones, with a forward offset so the viewpoint sits at the head's edge.
    /// Null when the model isn't fully wired; the camera falls back to the
    /// fixed viewpoint offset.
    /// </summary>
    public Vector3? GetFirstPersonEyePosition(Basis cameraBasis, float forwardOffset = 0.14f)
    {
        _model ??= GetNodeOrNull<Node3D>(ModelPath);
        if (_model == null)
            return null;

        if (_skeleton == null)
            _skeleton = _model.FindChild("GeneralSkeleton", true) as Skeleton3D
                ?? _model.FindChild("Skeleton3D", true) as Skeleton3D;
        if (_skeleton == null)
            return null;

        int neck = _skeleton.FindBone("Neck");
        int head = _skeleton.FindBone("Head");
        if (neck < 0 && head < 0)
            return null;

        Vector3 eyeLocal;
        if (neck >= 0)
        {
            var neckPose = _skeleton.GetBoneGlobalPose(neck);
            int upperChest = _skeleton.FindBone("UpperChest");
            var torsoBasis = upperChest >= 0
                ? _skeleton.GetBoneGlobalPose(upperChest).Basis.Orthonormalized()
                : Basis.Identity;
            // The offset is turned by the UpperChest basis, orthonormalised to strip bone scale,
            // so it follows torso lean. Without that bone it stays in skeleton axes.
            eyeLocal = neckPose.Origin + torsoBasis * FirstPersonEyeOffset;
        }
        else if (head >= 0)
        {
            eyeLocal = _skeleton.GetBoneGlobalPose(head).Origin;
        }
        else
        {
            return null;
        }

        var eyeGlobal = _skeleton.GlobalTransform * eyeLocal;

        // A standoff ahead along the flattened view direction, so the
        // viewpoint rests at the head's edge.
        FirstPersonEyeForward = forwardOffset;
        // The view direction is flattened so looking up or down does not tilt the standoff. When
        // the horizontal part is shorter than 0.01 (looking straight up or down), the full view
        // direction is used instead.
        var forward = new Vector3(-cameraBasis.Z.X, 0f, -cameraBasis.Z.Z);
        forward = forward.LengthSquared() > 1e-4f
            ? forward.Normalized()
            : -cameraBasis.Z;

        return eyeGlobal + forward * forwardOffset;
    }

    public void SetFirstPersonVisuals(bool firstPerson)
    {
        _isFirstPersonVisuals = firstPerson;
        // Leaving first person also clears the wall flag. Either direction restores full head and
        // neck scale and the saved shadow modes.
        if (!firstPerson)
            _headHiddenForWall = false;
        _model ??= GetNodeOrNull<Node3D>(ModelPath);
        if (_model == null)
            return;
        if (_skeleton == null)
            _skeleton = _model.FindChild("GeneralSkeleton", true) as Skeleton3D
                ?? _model.FindChild("Skeleton3D", true) as Skeleton3D;

        if (_skeleton != null)
        {
            foreach (var name in new[] { "Head", "Neck" })
            {
                int idx = _skeleton.FindBone(name);
                if (idx >= 0)
                    _skeleton.SetBonePoseScale(idx, Vector3.One);
            }
        }

        foreach (var (mesh, original) in _firstPersonOriginalShadows)
        {
            if (GodotObject.IsInstanceValid(mesh))
                mesh.CastShadow = original;
        }
        _firstPersonOriginalShadows.Clear();
    }

    public void SetHeadHiddenForWall(bool hidden)
    {
        // Repeat calls with the same value do nothing.
        if (_headHiddenForWall == hidden)
            return;
        _headHiddenForWall = hidden;

        _model ??= GetNodeOrNull<Node3D>(ModelPath);
        if (_model == null)
            return;
        if (_skeleton == null)
            _skeleton = _model.FindChild("GeneralSkeleton", true) as Skeleton3D
                ?? _model.FindChild("Skeleton3D", true) as Skeleton3D;

        if (_skeleton != null)
        {
            int head = _skeleton.FindBone("Head");
            if (head >= 0)
                _skeleton.SetBonePoseScale(head, hidden ? HiddenHeadScale : Vector3.One);
        }

        if (!hidden)
        {
            foreach (var (mesh, original) in _firstPersonOriginalShadows)
            {
                if (IsInstanceValid(mesh))
                    mesh.CastShadow = original;
            }
            _firstPersonOriginalShadows.Clear();
            return;
        }

        // Meshes whose names end in "Eyes" are hidden along with the outfit's head meshes.
        foreach (var child in _model.FindChildren("*Eyes", "MeshInstance3D", true))
        {
            if (child is MeshInstance3D mesh)
                HideHeadMesh(mesh);
        }

        var outfit = Outfit.For(_model);
        if (outfit != null)
            foreach (var mesh in outfit.HeadMeshes)
                HideHeadMesh(mesh);
    }

    private void HideHeadMesh(MeshInstance3D mesh)
    {
        if (!GodotObject.IsInstanceValid(mesh))
            return;
        // TryAdd keeps the first saved mode. A second hide therefore cannot record ShadowsOnly as
        // the original and lock the head out of view.
        _firstPersonOriginalShadows.TryAdd(mesh, mesh.CastShadow);
        // ShadowsOnly keeps the head's shadow while the mesh itself is not drawn.
        mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly;
    }

    /// <summary>
    /// Keep the camera point clear of the head's sphere on the forward ray.
    /// When the eye sits closer to the head centre than the clearance plus
    /// a margin, it is pushed out along the ray to that distance.
    /// </summary>
    public Vector3 KeepEyeOutOfHead(Vector3 eye, Vector3 viewForward, float aimBlend = 0f)
    {
        if (Model == null || viewForward.LengthSquared() < 1e-4f)
            return eye;

        // While aiming a firearm the eye is left where it is.
        if (HoldingFirearm && aimBlend > 0.001f)
            return eye;

        var centre = GetHeadSphereCentre();
        var forward = viewForward.Normalized();
        // Blend the clearance by aimBlend: widen it as the player fades
        // into the aim so the camera pulls back from the head.
        var clearance = Mathf.Lerp(HeadClearance, HeadClearanceAimed, Mathf.Clamp(aimBlend, 0f, 1f));

        // Signed distance of the eye ahead of the head centre on the view ray. The eye is only
        // ever pushed forward along that ray.
        float along = (float)(eye - centre).Dot(forward);
        var needed = clearance + HeadClearanceMargin;
        if (along >= needed)
            return eye;

        // Example at aimBlend 0 with the eye 0.10 ahead of the centre: it needs 0.17 + 0.06 =
        // 0.23, so the push is 0.13.
        return eye + forward * (needed - along);
    }

    /// <summary>
    /// Whether the camera point has crossed the plane where the clamp in
    /// <see cref="KeepEyeOutOfHead"/> starts pulling, less 0.006.
    /// The same test as the push, asked without pushing.
    /// </summary>
    public bool IsEyeInsideHead(Vector3 eye, Vector3 viewForward, float aimBlend = 0f)
    {
        if (Model == null || viewForward.LengthSquared() < 1e-4f)
            return false;

        var centre = GetHeadSphereCentre();
        var forward = viewForward.Normalized();
        var clearance = Mathf.Lerp(HeadClearance, HeadClearanceAimed, Mathf.Clamp(aimBlend, 0f, 1f));
        var along = (eye - centre).Dot(forward);

        // Reports inside only once the eye is 0.006 deeper than the point where the push
        // starts.
        return along < clearance + HeadClearanceMargin - 0.006f;
    }

    private Vector3 GetHeadSphereCentre()
    {
        _skeleton ??= Model.FindChild("GeneralSkeleton", true) as Skeleton3D
            ?? Model.FindChild("Skeleton3D", true) as Skeleton3D;

        int headBone = _skeleton?.FindBone("Head") ?? -1;
        // Prefer the head pose captured when the skeleton was last updated.
        HookDrawnHead(headBone);
        if (_skeleton == null || headBone < 0)
            return GlobalPosition + (Model?.GlobalBasis.Y ?? Vector3.Up).Normalized() * 1.55f;

        // Takes the interpolated transform when physics interpolation is on, so the sphere follows
        // the head as drawn rather than the last physics tick.
        var head = _skeleton.IsPhysicsInterpolatedAndEnabled()
            ? _skeleton.GetGlobalTransformInterpolated()
            : _skeleton.GlobalTransform;
        // Uses the pose captured on the last skeleton update once one exists, and the live pose
        // before that.
        var bone = _drawnHeadValid ? _drawnHead : _skeleton.GetBoneGlobalPose(headBone);
        // The sphere centre sits 9 cm along the head bone's Y from the bone origin.
        var local = bone.Origin + bone.Basis.Y.Normalized() * 0.09f;
        return head * local;
    }

    /// <summary>
    /// Subscribe to the skeleton's update so the head pose is captured the
    /// instant the skeleton has been posed. Until it has run, the caller
    /// reads the live pose instead.
    /// </summary>
    private void HookDrawnHead(int headBone)
    {
        // Hooks once per skeleton. A new skeleton unhooks the old one and drops the cached pose,
        // so a pose from a previous rig is never used.
        if (_skeleton == null || headBone < 0 || _drawnHeadHooked == _skeleton)
            return;
        if (_drawnHeadHooked != null && GodotObject.IsInstanceValid(_drawnHeadHooked))
            _drawnHeadHooked.SkeletonUpdated -= CacheDrawnHead;
        _drawnHeadHooked = _skeleton;
        _drawnHeadBone = headBone;
        _drawnHeadValid = false;
        _skeleton.SkeletonUpdated += CacheDrawnHead;
    }

    private void CacheDrawnHead()
    {
        if (_drawnHeadHooked == null || !GodotObject.IsInstanceValid(_drawnHeadHooked))
            return;
        _drawnHead = _drawnHeadHooked.GetBoneGlobalPose(_drawnHeadBone);
        _drawnHeadValid = true;
    }

    private static void DisableShadows(Node root)
    {
        if (root is GeometryInstance3D geo)
            geo.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // Descendants of that class are matched, along with the root itself above.
        foreach (var child in root.FindChildren("*", "GeometryInstance3D", true))
        {
            if (child is GeometryInstance3D g)
                g.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }
    }

    private static void EnsureCombatActions()
    {
        // Actions are only added when missing, so bindings already in the input map are kept.
        if (!InputMap.HasAction(Interned.Name("attack")))
        {
            InputMap.AddAction("attack", 0.2f);
            var mouse = new InputEventMouseButton { ButtonIndex = MouseButton.Left };
            InputMap.ActionAddEvent("attack", mouse);
        }
        if (!InputMap.HasAction(Interned.Name("shove")))
        {
            InputMap.AddAction("shove", 0.2f);
            InputMap.ActionAddEvent("shove",
                new InputEventMouseButton { ButtonIndex = MouseButton.Middle });
        }
    }

    public void StepAttackInput(bool pressedThisFrame, bool held, float dt)
    {
        bool swimming = Medium == MovementMedium.Water;
        if (swimming || !InputEnabled || IsDead)
        {
            // The reason is only given in Water. Deep water, disabled input and death cancel
            // without an event or log line.
            if (IsAttacking)
                CancelAttack(Medium == MovementMedium.Water ? "in the water" : "");
            CancelCharge(Medium == MovementMedium.Water ? "in the water" : "");
            _hold = HoldPhase.None;
            CancelTreat();
            return;
        }

        // A treatment hold on another body owns this input until it ends.
        if (_treatPeer != 0)
        {
            StepTreatHold(held, dt);
            return;
        }

        if (IsAttacking)
            return;
        if (_staggerTimer > 0f)
            return;

        // Hammer, paint tool and consumables act on the press itself. Anything else starts a hold
        // that decides between a light attack and a charge.
        if (pressedThisFrame)
        {
            if (HoldingHammer)
            {
                TryHammer();
                return;
            }
            if (HoldingPaintTool)
            {
                TryPaint();
                return;
            }
            // Holding a consumable means the press is a use: on a hurt body
            // in front if there is one, otherwise on yourself.
            var bag = Bag;
            if (bag != null && bag.SelectedStack?.Definition.IsConsumable == true)
            {
                if (TryTreatOther())
                    return;
                bag.Perform(InventoryOp.Use, SelectedSlot);
                return;
            }
            _hold = HoldPhase.Pending;
            _holdTime = 0f;
            return;
        }

        switch (_hold)
        {
            case HoldPhase.Pending:
                // Releasing before HoldThreshold gives a light attack, and holding past it starts
                // a charge. Nothing is spent while Pending.
                if (!held)
                {
                    _hold = HoldPhase.None;
                    TryAttack();
                }
                else
                {
                    _holdTime += dt;
                    if (_holdTime >= HoldThreshold)
                        BeginCharge();
                }
                break;
            case HoldPhase.Charging:
                if (!held)
                    ReleaseHeavy();
                else
                {
                    _vitals ??= GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
                    // Fills linearly over the held item's charge time. A 2 s charge time adds 0.5
                    // per second, clamped at 1.
                    _charge = Mathf.Min(1f, _charge + dt / HeldChargeTime());
                    _vitals?.ConsumeStamina(ChargeStaminaDrain * SwingStaminaFactor() * dt);
                    if (_vitals != null && _vitals.CurrentStamina <= 0f)
                        CancelCharge("out of stamina");
                }
                break;
        }
    }

    private bool HasStaminaFor(float cost)
    {
        _vitals ??= GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        // Allowed with stamina above zero and at least half the cost. For example, a cost of 12
        // needs 6. With no vitals node every action is allowed.
        return _vitals == null || (_vitals.CurrentStamina > 0f && _vitals.CurrentStamina >= cost * 0.5f);
    }

    private void BeginCharge()
    {
        float baseCost = HeavyStaminaCost * (IsBareHanded ? 1f : HeldMelee.Stamina);
        if (!HasStaminaFor(baseCost))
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
        float cost = HeavyStaminaCost * (IsBareHanded ? 1f : HeldMelee.Stamina);
        _vitals ??= GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        // Starting a charge needed only half the cost, and charging drains stamina, so the full
        // cost is checked again at release.
        if (_vitals != null && _vitals.CurrentStamina < cost)
        {
            _charge = 0f;
            ChargeCancelled?.Invoke("out of stamina");
            GD.Print("[combat] heavy attack called off: not enough stamina to throw it");
            return;
        }
        _vitals?.ConsumeStamina(cost * SwingStaminaFactor());
        StartAttack(2);
    }

    /// <summary>
    /// Abort the wind-up: no swing, no stamina spent. The hold is cleared,
    /// so a held button needs a fresh press to charge again.
    /// </summary>
    public void CancelCharge(string reason)
    {
        if (_hold != HoldPhase.Charging)
            return;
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
        var bag = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        var stack = bag?.SelectedStack;
        return stack == null || stack.IsEmpty ? 0.8f : stack.Definition.ChargeTime;
    }

    /// <summary>
    /// Two shoves arriving before the next physics step: horizontal momentum
    /// adds up to a cap, while the vertical pop takes the larger launch
    /// rather than stacking.
    /// </summary>
    public static Vector3 StackKnockback(Vector3 queued, Vector3 impulse)
    {
        // Example: queued (8, 3, 0) plus impulse (6, 5, 0) gives horizontal (14, 0), which is
        // capped to (12, 0). The vertical becomes max(3, 5) = 5, so the result is (12, 5, 0).
        var horiz = new Vector2((float)(queued.X + impulse.X), (float)(queued.Z + impulse.Z)).LimitLength(12f);
        float vert = Mathf.Max((float)queued.Y, (float)impulse.Y);
        return new Vector3(horiz.X, vert, horiz.Y);
    }

    public void ApplyKnockback(Vector3 impulse)
    {
        // Impulses shorter than 0.01 are dropped whole, with no stagger and no cancel.
        if (impulse.LengthSquared() < 1e-4f)
            return;

        // Consumed by the next physics step.
        _pendingKnockback = StackKnockback(_pendingKnockback, impulse);

        // The stagger grows with the blow, and attacks are cancelled. A
        // strong enough shove also calls off a charge or a bow draw.
        float horizontal = (float)new Vector2(impulse.X, impulse.Z).Length();
        // Taking the max means a weaker hit never shortens a stagger already running.
        _staggerTimer = Mathf.Max(_staggerTimer, Knockback.StaggerFor(horizontal) * 0.6f);
        if (IsAttacking)
            CancelAttack("knocked back");

        if (horizontal >= ChargeBreakShove)
        {
            CancelCharge("knocked off balance");
            if (DrawShare > 0f)
                CancelBowDraw("knocked off balance");
        }
    }

    public void CancelAttack(string reason = "")
    {
        bool wasAttacking = IsAttacking;
        // A Pending hold counts here as well. Pressing and then being interrupted must not leave a
        // hold that later turns into a charge.
        bool wasCharging = IsCharging || _hold != HoldPhase.None;
        if (!wasAttacking && !wasCharging)
            return;
        _attackTimer = 0f;
        _attackDuration = 0f;
        _attackElapsed = 0f;
        _attackComboQueued = false;
        _comboTimer = 0f;
        _lastAttackComboStep = -1;
        _attackComboStep = 0;
        _charge = 0f;
        _struckTargetsThisAttack.Clear();
        _rustledThisAttack.Clear();
        _wornThisAttack = false;
        if (wasCharging)
            CancelCharge(reason.Length > 0 ? reason : "attack cancelled");
        _hold = HoldPhase.None;
        _holdTime = 0f;
        if (reason.Length > 0 && wasAttacking)
            GD.Print("[combat] melee attack cancelled: " + reason);
    }

    private int GetNextAttackStep()
    {
        // Inside the combo window steps alternate 0, 1, 0, 1. The heavy step 2 never chains.
        if (_comboTimer > 0f && _lastAttackComboStep >= 0)
            return _lastAttackComboStep == 0 ? 1 : 0;
        return 0;
    }

    public void TryAttack()
    {
        if (IsAttacking || _staggerTimer > 0f || _swingRest > 0f)
            return;

        int combo = GetNextAttackStep();
        // With a mining node in reach, a mining tool always takes step 1, whatever the combo.
        if (HoldingAMiningTool() && TryGetMiningHit(
            out var _,
            out var _,
            out var _,
            out var _,
            out var _))
        {
            // A node in reach: a mining tool takes the second swing.
            combo = 1;
        }
        // Step 0 costs 8 and step 1 costs 12. The gate below only asks for half of that.
        float cost = combo switch
        {
            1 => 12f,
            2 => HeavyStaminaCost,
            _ => 8f
        };
        if (!HasStaminaFor(cost))
        {
            GD.Print("[combat] attack cancelled: out of stamina");
            return;
        }
        StartAttack(combo);
    }

    public void TryShove()
    {
        // Any active hold, Pending or Charging, blocks a shove.
        if (!InputEnabled || IsDead || IsSeated || IsSleeping || IsSittingDown || IsAttacking || _staggerTimer > 0f || _hold != HoldPhase.None || IsReloading || Medium == MovementMedium.Water)
            return;

        if (!HasStaminaFor(ShoveStaminaCost))
        {
            GD.Print("[combat] shove cancelled: out of stamina");
            return;
        }

        // Clears the combo so the next attack after a shove starts again at step 0.
        _comboTimer = 0f;
        _lastAttackComboStep = -1;
        BeginSwing(3);
        FaceCamera();
        _vitals ??= GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        // The shove spends its full cost, after a gate that asked for half.
        _vitals?.ConsumeStamina(ShoveStaminaCost);
        // Only the authority records the shove, so a peer mirroring it does not count it twice.
        if (IsAuthority)
            Zalteno.Core.Stats.CharacterStatsTracker.Current?.RecordShove();
    }
}
