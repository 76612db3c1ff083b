using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController
{
    /// <summary>
    /// The spot a poured fuel can goes: the aim hit while it is within reach of the player,
    /// otherwise the surface straight ahead of the body.</summary>
    private bool TryResolveGroundTarget(out Vector3 pos, out Vector3 normal)
    {
        pos = Vector3.Zero;
        normal = Vector3.Up;
        var space = GetWorld3D()?.DirectSpaceState;
        if (space == null) return false;

        var cam = GetViewport()?.GetCamera3D();
        Vector3 origin = cam != null && GodotObject.IsInstanceValid(cam)
            ? cam.GlobalPosition : GlobalPosition + Vector3.Up * 1.55f;
        var dir = cam != null && GodotObject.IsInstanceValid(cam)
            ? -cam.GlobalTransform.Basis.Z : ViewDirection;
        if (dir.LengthSquared() < 0.001f) dir = Vector3.Forward; else dir = dir.Normalized();
        var exclude = new Godot.Collections.Array<Rid> { GetRid() };

        // The point the camera is aimed at. Accepted only if it is still within reach of the
        // player, so aiming at the sky accepts nothing.
        float axisReach = PourReachM + (cam != null
            ? (float)origin.DistanceTo(GlobalPosition + Vector3.Up * 1.4f) : 0f);
        // The reach adds the camera's distance to the chest, so a third-person camera sitting
        // behind the body still reaches PourReachM past the player rather than falling short of
        // them.
        RayHit axis = Rays.Cast(space, origin, origin + dir * axisReach,
            PourSurfaceMask, exclude);
        // The hit is measured from the feet, not the camera. An aimed hit more than 4.7 m from the
        // player is rejected and the forward fallback below is tried instead.
        if (axis.Collided && axis.Position.DistanceTo(GlobalPosition) <= 4.7f)
        {
            pos = axis.Position;
            normal = axis.Normal.LengthSquared() > 0.01f ? axis.Normal.Normalized() : Vector3.Up;
            return true;
        }

        // Past it: the surface straight ahead of the body, cast downward from chest height.
        Vector3 ahead = new Vector3(dir.X, 0, dir.Z);
        // Looking straight up or down leaves no horizontal part of the aim, so the model's yaw
        // gives the forward direction instead: yaw 0 gives (0, 0, 1).
        ahead = ahead.LengthSquared() < 0.001f
            ? new Vector3(MathF.Sin(_modelYaw), 0, MathF.Cos(_modelYaw)) : ahead.Normalized();
        // This probe runs 1.25 m ahead, from 1.4 m above the feet to 2.4 m below them, a 3.8 m
        // drop. It lets the can pour onto a step or a slope as well as flat ground.
        Vector3 start = GlobalPosition + ahead * 1.25f + Vector3.Up * 1.4f;
        Vector3 end = GlobalPosition + ahead * 1.25f + Vector3.Down * 2.4f;
        RayHit hit = Rays.Cast(space, start, end, PourSurfaceMask, exclude);
        if (hit.Collided)
        {
            pos = hit.Position;
            normal = hit.Normal.LengthSquared() > 0.01f ? hit.Normal.Normalized() : Vector3.Up;
            return true;
        }
        return false;
    }

    /// <summary>Ease the can over while pouring. Re-applies the socket only on change, and only
    /// while the fuel can is held.</summary>
    private void UpdatePourTilt(float dt, bool pouring)
    {
        // Pour eases into a tip; release eases it back.
        float target = pouring ? 1f : 0f;
        float prev = _pourTilt;
        // At 6.5 per second the can goes from upright to fully tipped in about 0.15 s, and it
        // eases back at the same rate.
        _pourTilt = Mathf.MoveToward(_pourTilt, target, dt * 6.5f);
        if (Mathf.Abs(_pourTilt - prev) > 0.001f && _socketOffset != null && HoldingFuelCan)
            ApplySocketTransform();
        // The stream starts only once the tilt passes 0.35, about 0.05 s into a pour. It stops on
        // the frame the pour ends, even while the can is still tipping back.
        SetPourStreamActive(pouring && _pourTilt > 0.35f);
    }

    /// <summary>The visible fuel ribbon under the held can. Headless never creates the CPU
    /// particle node.</summary>
    private void SetPourStreamActive(bool active)
    {
        if (LaunchOptions.Headless) return;
        if (!active)
        {
            if (_pourStream != null && GodotObject.IsInstanceValid(_pourStream))
                _pourStream.Emitting = false;
            return;
        }
        if (_heldWeaponInstance == null || !GodotObject.IsInstanceValid(_heldWeaponInstance)) return;

        // The stream is a child of the held item, so a swapped or freed item takes the old stream
        // with it. When that happens a new one is built under the current item.
        if (_pourStream == null || !GodotObject.IsInstanceValid(_pourStream)
            || _pourStream.GetParent() != _heldWeaponInstance)
        {
            var material = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.86f, 0.68f, 0.24f, 0.78f),
                Roughness = 0.1f,
                Metallic = 0.05f,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel,
            };
            // LocalCoords is false, so drops already in flight fall in world space instead of
            // swinging with the can.
            _pourStream = new CpuParticles3D
            {
                Name = "FuelPourStream",
                Position = new Vector3(0.11f, 0.16f, 0.06f),
                Mesh = new SphereMesh { Radius = 0.016f, Height = 0.042f, RadialSegments = 6, Rings = 4 },
                MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                LocalCoords = false,
                Amount = 22,
                Lifetime = 0.45f,
                Direction = new Vector3(0.25f, -0.85f, 0.25f),
                Spread = 12f,
                InitialVelocityMin = 0.85f,
                InitialVelocityMax = 1.45f,
                Gravity = new Vector3(0f, -9.8f, 0f),
                ScaleAmountMin = 0.75f,
                ScaleAmountMax = 1.25f,
                Emitting = true,
            };
            _heldWeaponInstance.AddChild(_pourStream);
        }
        _pourStream.Emitting = true;
    }

    /// <summary>Put a player that has slipped under the terrain back on top of it. Skipped while
    /// flying. A collider at the spot wins while the player is only just below the terrain.
    /// Returns true when the player was lifted with no collider holding it there.</summary>
    private bool KeepAboveGround()
    {
        if (Medium == MovementMedium.Fly) return false;
        var world = WorldRuntime.Current;
        if (world == null) return false;

        Vector3 p = GlobalPosition;
        float h = world.HeightAt((float)p.X, (float)p.Z);
        if (p.Y >= h) return false;

        // Something at this spot is holding the player up, and it is only just below the
        // terrain: that collider wins.
        bool blocked = world.HasCollisionAt(p);
        // Example with a collider present and terrain at 10: a player at 9.7 is left alone, but a
        // player at 9.2 is lifted anyway.
        if (blocked && p.Y >= h - 0.5f) return false;

        float sank = (float)(h - p.Y);
        // The player lands 2 cm above the terrain so the next height check does not read them as
        // under it. Only upward vertical speed is kept, so they do not sink again.
        GlobalPosition = new Vector3(p.X, h + 0.02f, p.Z);
        Velocity = new Vector3(Velocity.X, Mathf.Max(0f, Velocity.Y), Velocity.Z);
        if (sank > 1f)
        {
            // A large correction: do not interpolate the render across it.
            ResetPhysicsInterpolation();
            double now = Godot.Time.GetTicksMsec() / 1000.0;
            if (now - _lastRescueLog > 2.0)
            {
                _lastRescueLog = now;
                GD.Print($"[ground] {Name} was {sank:0.0} m under the ground at " +
                         $"({p.X:0}, {p.Z:0}) " +
                         $"({(blocked ? "through the collider" : "no collider yet")}); " +
                         "put back on it");
            }
        }
        // A lift through a collider returns false, as does a return with no lift. Callers get true
        // only when the terrain alone was holding the player.
        return !blocked;
    }

    public int GroundSitPose { get; private set; }
    /// <summary>True while lowered on the ground, whichever sit pose that is.</summary>
    public bool IsSittingOnGround => GroundSitPose != 0;

    /// <summary>Whether the idle timer is what got this player down.</summary>
    public bool SatFromIdle { get; private set; }

    public float IdleSeconds { get; private set; }

    /// <summary>Register the sit action on the Z key, unless the input map already carries it.</summary>
    internal static void EnsureSitAction()
    {
        if (InputMap.HasAction(Interned.Name("sit"))) return;
        InputMap.AddAction("sit", deadzone: 0.2f);
        InputMap.ActionAddEvent("sit", new InputEventKey { PhysicalKeycode = Key.Z });
    }

    public override void _Input(InputEvent @event)
    {
        if (!Simulated) return;
        if (Afk.IsActivity(@event)) IdleSeconds = 0f;
    }

    /// <summary>The pose after <paramref name="last"/>, cycling 1 to 4. A negative previous value
    /// starts the cycle at 1.</summary>
    public static int NextGroundSitPose(int last) => Mathf.Max(0, last) % 4 + 1;

    public bool CanSitOnGround() =>
        !IsDead && !IsSeated && !IsSleeping && !IsOnChair && !IsTripped && !IsSittingOnGround
        && !IsAttacking && !IsCharging && !IsReloading && !IsStandingOnVehicle && Medium == MovementMedium.Ground
        && IsOnFloor() && new Vector2(Velocity.X, Velocity.Z).Length() < 1.5f;

    /// <summary>Drop to the next ground pose. False when the body cannot sit right now.</summary>
    public bool SitOnGround(bool fromIdle = false)
    {
        if (!CanSitOnGround()) return false;
        // The cycle goes 1, 2, 3, 4, then back to 1: NextGroundSitPose(4) gives 4 % 4 + 1 = 1.
        _lastGroundSitPose = NextGroundSitPose(_lastGroundSitPose);
        EnterGroundSit(_lastGroundSitPose);
        SatFromIdle = fromIdle;
        // The grace stops the same sit press from standing the body up again in the same
        // StepGroundSit frame. It also covers any other stand key pressed in the first 0.6 s.
        _sitGrace = 0.6f;
        return true;
    }

    /// <summary>Seat in an explicit pose. Clamped rather than trusted.</summary>
    public bool SitOnGroundInPose(int pose)
    {
        // The value is stored one below the pose so that NextGroundSitPose returns it unchanged.
        // Pose 3 stores 2, and 2 % 4 + 1 is 3. Pose 1 stores 0, which gives 1.
        _lastGroundSitPose = Mathf.Clamp(pose, 1, 4) - 1;
        return SitOnGround(false);
    }

    public void StandFromGround()
    {
        if (!IsSittingOnGround) return;
        GroundSitPose = 0;
        SatFromIdle = false;
        if (_heldWeaponInstance != null) _heldWeaponInstance.Visible = true;
    }

    private void EnterGroundSit(int pose)
    {
        GroundSitPose = Mathf.Clamp(pose, 1, 4);
        IsSprinting = false;
        IsCrouching = false;
        IsAiming = false;
        Lean = 0f;
        CancelCharge(string.Empty);
        CancelReload();
        // Fall where standing, do not skate on the way down.
        Velocity = new Vector3(0f, Mathf.Min(0f, (float)Velocity.Y), 0f);
        if (_heldWeaponInstance != null) _heldWeaponInstance.Visible = false;
    }

    /// <summary>Every computer's echo of somebody else's pose. Takes the pose rather than minting a
    /// new one - the cycle is the sitter's decision.</summary>
    internal void ApplyRemoteGroundSit(int pose)
    {
        // This skips CanSitOnGround, because the sitter has already decided. The echo must follow
        // even if this copy's local state would refuse the sit.
        pose = Mathf.Clamp(pose, 0, 4);
        if (pose == GroundSitPose) return;
        if (pose == 0) { GroundSitPose = 0; if (_heldWeaponInstance != null) _heldWeaponInstance.Visible = true; return; }
        EnterGroundSit(pose);
    }

    /// <summary>One frame of ground sitting: counts idle time and sits an idle player down;
    /// while seated, movement is suspended, and after a short grace the sit, jump, attack or aim
    /// key or a move input stands the body up. The view keeps turning.</summary>
    private bool StepGroundSit(float dt)
    {
        // Idle time grows here every frame and is reset only by _Input, which ignores copies that
        // are not simulated.
        IdleSeconds += dt;
        if (!IsSittingOnGround)
        {
            // AFK takes you down by itself. The key is for the moments a player wants to sit.
            if (JustPressed("sit") || IdleSeconds >= AfkSitSeconds)
                if (CanSitOnGround()) SitOnGround(IdleSeconds >= AfkSitSeconds);
            // Returning false hands the frame back to normal movement. Once true is returned, this
            // method is the only thing moving the body this frame.
            if (!IsSittingOnGround) return false;
        }

        JumpedThisFrame = false;
        LandedThisFrame = false;
        // No motion runs here, so no landing is due.
        TimeToLand = float.PositiveInfinity;
        IsAiming = false;
        // Gravity is the only thing moving this body; if it carries it off an edge, stand up.
        Velocity = new Vector3(0f, IsOnFloor() ? 0f : (float)Velocity.Y - _gravity * dt, 0f);
        MoveAndSlide();
        // A fall faster than 3 m/s means the sitter went off an edge, so the sit ends and normal
        // movement takes over on the next frame.
        if (!IsOnFloor() && Velocity.Y < -3f) { StandFromGround(); return false; }

        var basis = GetCameraBasis();
        // The clamp keeps Asin inside its domain when the basis is slightly off unit length.
        AimPitch = (float)Mathf.Asin(Mathf.Clamp(-basis.Z.Y, -1f, 1f));
        ViewDirection = -basis.Z;
        _sitGrace = Mathf.Max(0f, _sitGrace - dt);
        if (_sitGrace <= 0f
            && (JustPressed("sit") || JustPressed("jump")
                || MoveAxis().LengthSquared() > 0.25f
                || JustPressed("attack") || JustPressed("aim")))
            StandFromGround();
        PublishAnimationState();
        return true;
    }
    /// <summary>Sideways lean, eased toward the held lean input and shortened by the room beside
    /// the head.</summary>
    public float Lean { get; private set; }

    /// <summary>The eye's sideways travel from leaning, in world space.</summary>
    public Vector3 LeanEyeShift { get; set; }

    /// <summary>Slot snapping or free placement for the planned piece.</summary>
    public BuildMode BuildMode { get; private set; }

    public void SetBuildGrid(bool enabled)
    {
        if (BuildGridEnabled == enabled) return;
        BuildGridEnabled = enabled;
        if (IsInsideTree()) Sfx.Play(SfxCue.DryFire, HandPosition(), -6f);
        GD.Print("[build] placement grid " + (BuildGridEnabled ? "on" : "off"));
    }

    /// <summary>Flip the placement grid.</summary>
    public void ToggleBuildGrid() => SetBuildGrid(!BuildGridEnabled);

    /// <summary>Switch between slot snapping and free placement. Switching to slot snapping rounds
    /// the turn onto the nearest 45-degree step.</summary>
    public void SetBuildMode(BuildMode mode)
    {
        if (BuildMode == mode) return;
        BuildMode = mode;
        if (mode == BuildMode.Simple)
        {
            // Free rotation walks across yaw steps; land on one before the grid reads it.
            float yawStep = 0.7853982f;
            // Example: a turn of 0.5 rad becomes Round(0.64) = 1 step, which is 0.785 rad. Wrap
            // keeps the result in [-π, π).
            _buildTurn = (float)Mathf.Wrap(Mathf.Round(_buildTurn / yawStep) * yawStep, -Mathf.Pi, Mathf.Pi);
        }
        if (IsInsideTree()) Sfx.Play(SfxCue.DryFire, HandPosition(), -4f);
        GD.Print($"[build] mode switched to {BuildMode}");
    }

    /// <summary>Toggle between slot snapping and free placement.</summary>
    public void ToggleBuildMode() =>
        SetBuildMode(BuildMode == BuildMode.Simple ? BuildMode.Advanced : BuildMode.Simple);

    /// <summary>Step the attachment point of the planned piece through the snap points it
    /// declares; -1 is the grid slot.</summary>
    public void CycleBuildSnapPoint(int step = 1)
    {
        var def = PlannedPiece;
        if (def == null || step == 0) return;
        int count = BuildSnap.SnapPoints(BuildKinds.Of(def), def.WorldSize).Count;
        if (count <= 1) { BuildSnapPointIndex = -1; return; }
        const int auto = -1;
        int slots = count + 1;                                  // the grid slot is one of the stops
        // The grid slot is stop 0 and snap point k is stop k + 1. C#'s % keeps the sign of a
        // negative result, so slots is added before the second modulo. With 3 points, stepping
        // back from the grid slot gives (-1 % 4 + 4) % 4 = 3, which is snap point 2.
        int i = ((BuildSnapPointIndex + 1 + step) % slots + slots) % slots;
        BuildSnapPointIndex = i == 0 ? auto : i - 1;
        if (IsInsideTree()) Sfx.Play(SfxCue.DryFire, HandPosition(), -6f);
    }

    /// <summary>Back to the grid slot.</summary>
    public void ResetBuildSnapPoint() => BuildSnapPointIndex = -1;

    /// <summary>Turn the build preview by whole steps of the current mode's yaw step, snapping the
    /// angle onto that step.</summary>
    public bool TurnPlacement(int steps)
    {
        if (PlannedPiece == null || steps == 0) return false;
        float step = BuildSnap.YawStepFor(BuildMode);
        float turned = _buildTurn + steps * step;
        // Rounding after the step also pulls an angle left between steps by free placement onto
        // the step grid.
        _buildTurn = (float)Mathf.Wrap(Mathf.Round(turned / step) * step, -Mathf.Pi, Mathf.Pi);
        return true;
    }

    /// <summary>While held with a planned piece, the lean keys turn the piece instead of leaning.</summary>
    public static bool BuildTurnModifier => Input.IsPhysicalKeyPressed(Key.Shift);

    public static bool BuildFreePlaceModifier => Input.IsPhysicalKeyPressed(Key.Alt);

    /// <summary>Build-plan keys and leaning for one frame: reload steps the snap point, H toggles
    /// the grid, page keys or the turn modifier with the lean keys turn the piece, and otherwise the
    /// lean keys lean as far as the room beside the head allows.</summary>
    private void StepLean(float dt, Basis cameraBasis)
    {
        float target = 0f;
        if (PlannedPiece != null && JustPressed("reload")) CycleBuildSnapPoint(1);

        bool gridKeyDown = InputEnabled && !IsSeated && PlannedPiece != null && Input.IsPhysicalKeyPressed(Key.H);
        // H is read as a raw key, not an action, so the press edge is tracked by hand. Holding H
        // toggles the grid once.
        if (gridKeyDown && !_buildGridKeyWasDown) ToggleBuildGrid();
        _buildGridKeyWasDown = gridKeyDown;

        if (PlannedPiece != null && (JustPressed("menu_page_prev") || JustPressed("menu_page_next")))
        {
            // "Previous page" turns the piece positive, the same direction as the left lean key
            // under the modifier.
            TurnPlacement(JustPressed("menu_page_prev") ? 1 : -1);
        }
        else if (PlannedPiece != null && BuildTurnModifier)
        {
            if (JustPressed("lean_left")) TurnPlacement(1);
            if (JustPressed("lean_right")) TurnPlacement(-1);
        }
        else if (CanLean())
        {
            target = (Pressed("lean_right") ? 1f : 0f) - (Pressed("lean_left") ? 1f : 0f);
            if (target != 0f) target *= LeanRoom(target, cameraBasis);
        }
        // At dt / 0.2 a full lean, or a return to upright, takes 0.2 s. A lean cut short by a wall
        // eases down to its new limit at the same rate.
        Lean = Mathf.MoveToward(Lean, target, dt / LeanTime);
    }

    private bool CanLean() =>
        Medium == MovementMedium.Ground && !IsSprinting && !IsSeated && !IsSleeping && !IsSittingDown && !IsDead;

    /// <summary>How much of a full lean fits beside the head on that side, 0 to 1.</summary>
    private float LeanRoom(float side, Basis cameraBasis)
    {
        var space = GetWorld3D()?.DirectSpaceState;
        if (space == null) return 1f;
        var right = new Vector3(cameraBasis.X.X, 0, cameraBasis.X.Z);
        if (right.LengthSquared() < 0.0001f) return 1f;
        Vector3 eye = GlobalPosition + Vector3.Up * (IsCrouching ? 1.15f : HeadHeight);
        Vector3 reach = eye + right.Normalized() * Mathf.Sign(side) * 0.65f;
        RayHit hit = Rays.Cast(space, eye, reach, CollisionMask, GetRid());
        // The probe is 0.65 m long and the first 0.2 m is kept clear. A hit at 0.65 m allows a
        // full lean, a hit at 0.425 m allows half, and a hit at 0.2 m or closer allows none.
        return hit.Collided ? (float)Mathf.Clamp((eye.DistanceTo(hit.Position) - 0.2f) / 0.45f, 0.0, 1.0) : 1f;
    }

    public void ApplyRemoteLean(float lean)
    {
        if (!Simulated) Lean = lean;
    }

    public bool HoldingPaintbrush => PaintTool is { } tool && tool.IsPaintbrush;

    public bool HoldingWallpaperRoller => PaintTool is { } tool && tool.IsWallpaperRoller;

    public bool HoldingPaintTool => !(PaintTool == null);

    /// <summary>The paint tool in hand, or null.</summary>
    public ItemDefinition PaintTool
    {
        get
        {
            var stack = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))?.HandStack;
            if (stack == null || stack.IsEmpty || !stack.Definition.IsPaintTool) return null;
            return stack.Definition;
        }
    }

    /// <summary>Which loadout the player is choosing from right now — named in one place so
    /// everything that reads "the paint" reads the right tool's.</summary>
    public Dictionary<(PaintClass, PaintMaterial, PaintSlot), int> ActivePaintChoices =>
        HoldingWallpaperRoller ? WallpaperChoices : PaintChoices;

    /// <summary>Where the active tool's choice for a part of a piece stands — null before the
    /// player has picked one.</summary>
    public int? PaintChoiceFor(PaintClass paintClass, PaintMaterial material, PaintSlot slot) =>
        ActivePaintChoices.TryGetValue((paintClass, material, slot), out int choice) ? choice : null;

    /// <summary>What the sights rest on within paint range, or nothing.</summary>
    public bool TryGetPaintAim(out PaintAim aim)
    {
        aim = default;
        var field = BuildField.Current;
        var cam = GetViewport()?.GetCamera3D();
        var space = GetWorld3D()?.DirectSpaceState;
        if (field == null || cam == null || space == null) return false;

        Vector3 origin = cam.GlobalPosition;
        Vector3 dir = -cam.GlobalTransform.Basis.Z.Normalized();
        float toBody = (float)origin.DistanceTo(GlobalPosition);
        // The ray is lengthened by the camera's distance to the body, so paint reach counts from
        // the player and not from a camera placed behind them.
        var hit = Rays.Cast(space, origin, origin + dir * (toBody + 6f + 1f),
                            64u, GetRid());
        if (!hit.Collided || !field.TryResolveCollider(hit.Collider, hit.Shape, out var pieceId, out var rec)) return false;
        // 36 is 6 squared. The piece's own position must be within 6 m of the player, even when
        // the face that was hit is closer.
        if (rec.Position.DistanceSquaredTo(GlobalPosition) > 36f)
            return false;
        if (!ItemDatabase.Has(rec.ItemId)) return false;
        var def = ItemDatabase.Get(rec.ItemId);
        var cls = PaintSurface.ClassOf(def);
        var mat = PaintSurface.MaterialOf(def);
        var side = PaintSurface.SideOf(cls, rec.Yaw, hit.Normal);
        // A wall is judged roofed from a point just off the face that was hit.
        bool roofed = cls == PaintClass.Walls
            && field.IsPointRoofed(hit.Position + hit.Normal.Normalized() * 1.5f);
        var slot = PaintSurface.SlotOf(cls, side, roofed);
        aim = new PaintAim(pieceId, def, cls, mat, side, slot, PaintSurface.On(rec.Paint, side));
        return true;
    }

    private void TryPaint()
    {
        var inv = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
        if (inv == null || !TryGetPaintAim(out var aim)) return;

        // A piece of no paintable material refuses paint.
        if (aim.Material == PaintMaterial.None)
        { inv.SendNotice($"A {aim.Item.DisplayName} takes no paint."); return; }

        // The held tool offers nothing for this surface.
        var tool = PaintTool;
        if (tool != null && !PaintCatalog.For(aim.Material, aim.Class, tool).Any())
        { inv.SendNotice(tool.IsWallpaperRoller
            ? $"Wallpaper goes on walls and floorcloth on floors, not on {PaintSurface.ClassName(aim.Class).ToLowerInvariant()}."
            : $"The {tool.DisplayName} has nothing for {Describe(aim)}."); return; }

        // No choice made for that part of the piece yet.
        int? choice = PaintChoiceFor(aim.Class, aim.Material, aim.Slot);
        if (choice == null)
        {
            inv.SendNotice(HoldingWallpaperRoller
                ? $"No wallpaper chosen for {Describe(aim)} yet. Right-click to choose one."
                : $"No colour chosen for {Describe(aim)} yet. Right-click to choose one.");
            return;
        }
        int current = choice.Value;
        // Nothing is sent when the surface already shows the chosen value.
        if (current == aim.Current) return;         // already that colour
        inv.RequestPaint(aim.PieceId, aim.Side, current);
    }

    public static string Describe(in PaintAim aim)
    {
        string mat = aim.Material == PaintMaterial.Stone ? "stone" : "wooden";
        string cls = PaintSurface.ClassName(aim.Class).ToLowerInvariant();
        return PaintSurface.IsTwoFaced(aim.Class)
            ? $"{PaintSurface.SlotName(aim.Class, aim.Slot).ToLowerInvariant()} of {mat} {cls}"
            : $"{mat} {cls}";
    }

    /// <summary>Pant for the remote copies, from their synced stamina. The local copy skips
    /// this.</summary>
    internal void TickProxyPant(float dt)
    {
        if (Simulated || IsDead || Vitals is not { MaxStamina: > 0f } vitals)
        { _pantPhase = 0f; return; }
        float audibility = Pant.Audibility(vitals.CurrentStamina / vitals.MaxStamina);
        if (audibility <= 0f) { _pantPhase = 0f; return; }

        float before = _pantPhase;
        // The breathing speeds up as audibility rises. A silent stretch resets the phase to 0, and
        // because the inhale at 0 fires only on a wrap, the first cue heard after that is the
        // exhale at 0.4.
        _pantPhase += dt / Pant.PeriodSeconds(audibility);
        if (_pantPhase >= 1f) _pantPhase -= 1f;
        // Crossed works on a one-turn phase. With before 0.9 and after 0.1 the phase wrapped, so
        // mark 0 counts as crossed and mark 0.4 does not. With before 0.3 and after 0.5, only 0.4
        // counts.
        SfxCue? breath = Crossed(before, _pantPhase, 0f) ? SfxCue.BreathIn
                       : Crossed(before, _pantPhase, 0.4f) ? SfxCue.BreathOut
                       : (SfxCue?)null;
        if (breath is { } cue)
            Sfx.Play(Sfx.Voiced(cue, Body), GlobalPosition + Vector3.Up * 1.5f,
                     Pant.VolumeDb(audibility));
    }

    /// <summary>True when `mark` falls in the interval just walked, allowing one revolution's wrap.</summary>
    private static bool Crossed(float before, float after, float mark) =>
        after >= before ? before < mark && after >= mark : before < mark || after >= mark;
    public bool IsParachuting { get => Simulated ? _parachuting : _remoteParachuting; }
    public bool HasEjectChute => _hasEjectChute;
    public bool HasAvailableParachute => _hasEjectChute || Bag is { } bag && bag.CountOf(ParachuteItemId) > 0;
    public float ParachuteInflation => Simulated ? _chuteState.Inflation : _remoteChuteInflation;
    /// <summary>
    /// A copy that is not simulated gets bank as a synced value in [-1, 1] and scales it back up by
    /// the same 32° limit.
    /// </summary>
    public float ParachuteBankRad => Simulated ? _chuteState.BankRad : _remoteChuteBank * Mathf.DegToRad(32f);
    /// <summary>Signed pitch. Remote: the synced [-1, 1] value × 16°.</summary>
    public float ParachutePitchRad => Simulated ? _chuteState.PitchRad : _remoteChuteBrake * Mathf.DegToRad(16f);
    /// <summary>0 slack, 1 fully pulled: the lesser of the two toggles.
    /// Remote: passes through brake [0, 1].</summary>
    public float ParachuteBrakeLevel => Simulated ? Mathf.Min(_chuteState.LeftToggle, _chuteState.RightToggle) : _remoteChuteBrake;
    /// <summary>Signed bank [-1, 1], scaled from the ±32° limit.
    /// Remote: passes through bank [-1, 1].</summary>
    public float ParachuteBankNormalized => Simulated ? Mathf.Clamp(_chuteState.BankRad / Mathf.DegToRad(32f), -1f, 1f) : _remoteChuteBank;
    public float ParachuteFlareEnergy => _chuteState.FlareEnergy;
    public float ParachuteAirspeed => _chuteState.Airspeed;
    public float ParachuteAgl => _chuteAgl;

    public bool CanDeployParachuteNow
    {
        get
        {
            if (!Simulated || IsDead || IsSeated || IsSleeping || IsOnChair || IsTripped) return false;
            // Only in the air.
            bool canDeploy = Medium == MovementMedium.Air && !IsOnFloor();
            return ParachutePhysics.CanDeploy(
                canDeploy, HasAvailableParachute, _parachuting,
                _chuteAgl, (float)Velocity.Y, _hasEjectChute, _chuteRedeployCooldown);
        }
    }

    /// <summary>Throw the player clear of a jet seat, facing the jet's nose, and arm the ejection
    /// chute.</summary>
    internal void EjectFromSeat(Vector3 launchPos, Vector3 launchVelocity, Basis jetBasis)
    {
        if (CurrentSeat == null) return;
        CurrentSeat = null;
        Bag?.RefreshHand();

        // Face the jet's nose.
        Vector3 horizForward = -jetBasis.Z;
        // A nose pointing almost straight up or down has no usable heading, so the previous yaw is
        // kept.
        if (new Vector2(horizForward.X, horizForward.Z).LengthSquared() > 0.01f)
            _modelYaw = (float)Mathf.Atan2(-horizForward.X, -horizForward.Z);
        if (_model != null)
        {
            var ejectYaw = new Transform3D(
                new Basis(Vector3.Up, _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees)), Vector3.Zero);
            if (_drawnModel != null && GodotObject.IsInstanceValid(_drawnModel))
                _drawnModel.Local = ejectYaw;
            else
                _model.Transform = ejectYaw;
        }

        // Make the weapon visible (unconditionally) since we are out of the seat.
        if (_heldWeaponInstance != null)
            _heldWeaponInstance.Visible = true;

        GlobalPosition = launchPos;
        Velocity = launchVelocity;
        Medium = MovementMedium.Air;
        // All grounded state is cleared, so the first airborne frame cannot treat the launch as
        // standing on the seat or allow a coyote jump.
        _wasGrounded = false;
        _groundGrace = 0f;
        _coyoteTimer = 0f;

        // Arm the ejection chute.
        _hasEjectChute = true;
        _sinceEject = 0f;
        _chuteRedeployCooldown = 0.25f;
        _chuteJumpHeldLast = true;       // a jump still held from the seat must not open the chute
        // The jump from seat to launch point is a teleport, so the render does not interpolate
        // across it.
        ResetPhysicsInterpolation();

        Zalteno.Core.Vehicles.JetEjectFx.SpawnRocketTrail(this);

        if (Simulated)
        {
            Zalteno.Core.World.Fx.ImpactFX.Shake(launchPos, 0.55f, 32f);
            Bag?.SendNotice("EJECTED! Press [SPACE] to deploy parachute (AAD armed).");
        }
    }
    /// <summary>Debug: lift a local player by <paramref name="height"/> and drop them into
    /// freefall.</summary>
    internal bool DebugLift(float height)
    {
        if (!Simulated || IsDead || IsSeated) return false;
        GlobalPosition += Vector3.Up * height;
        Velocity = new Vector3(0f, -6f, 0f);
        Medium = MovementMedium.Air;
        _wasGrounded = false;
        ResetPhysicsInterpolation();
        return true;
    }

    /// <summary>Debug: force the ejection canopy open no matter the floor height. Returns whether
    /// the chute deploy path accepted.</summary>
    internal bool DebugOpenChute()
    {
        _hasEjectChute = true;
        _sinceEject = 0f;
        // Deploying here does not go through CanDeployParachuteNow, so its height, speed and
        // cooldown limits are not applied. Setting _hasEjectChute makes a chute available even
        // with none in the bag.
        return DeployParachute(false);
    }
    public bool DeployParachute(bool autoAad = false)
    {
        if (!Simulated || IsDead || IsSeated || _parachuting || !HasAvailableParachute) return false;

        Vector3 horiz = new(Velocity.X, 0f, Velocity.Z);
        // The heading follows the velocity only above 2 m/s horizontal, since LengthSquared is
        // compared with 4. Below that the canopy opens facing the way the model already faces.
        float heading = horiz.LengthSquared() > 4f ? (float)Mathf.Atan2(-horiz.X, -horiz.Z) : _modelYaw;
        _chuteState = ParachutePhysics.BeginDeploy(heading, Velocity);
        _parachuting = true;
        _chuteCutHeldLast = Pressed("crouch");
        _modelYaw = _chuteState.Yaw;
        CancelAttack(ParachuteItemId);
        CancelReload();
        IsAiming = false; IsCrouching = false; IsSprinting = false;
        Bag?.RefreshHand();
        EnsureParachuteVisual();
        Sfx.Play(SfxCue.ParachuteOpen, GlobalPosition, 2f);
        ImpactFX.Shake(GlobalPosition, 0.22f, 16f);
        if (autoAad) Bag?.SendNotice("AAD auto-deployed ejection parachute!");
        return true;
    }
}
