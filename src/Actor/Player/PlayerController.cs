using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json.Serialization;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Water;
using Zalteno.Core.World;

namespace Zalteno.Core.Actor.Player;

[GlobalClass]
public partial class PlayerController : CharacterBody3D
{
    private float _drawShare;
    private float _remoteDraw;
    private Node3D _bowFor;
    private MeshInstance3D _bowStaticString;
    private Vector3 _bowTop;
    private Vector3 _bowBottom;
    private MeshInstance3D _bowStrandTop;
    private MeshInstance3D _bowStrandBottom;
    private Node3D _bowArrow;
    private const float ArrowNockBehind = 0.37f;

    private const double WardNoteSeconds = 6.0;
    
    public bool HoldingBow => _firearm is { Draws: true };

    
    
    public bool BowNocked => HoldingBow && _heldStack is { RoundsLoaded: > 0 } && !IsReloading;

    
    
    public Vector3? FirstPersonEye
    {
        get
        {
            // Only the locally simulated player in first-person visuals has an eye point.
            if (!Simulated || !IsFirstPersonVisuals) return null;
            var camera = GetViewport()?.GetCamera3D();
            return camera?.GlobalPosition;
        }
    }

    /// <summary>The pull used for the eye, in [0, 1]; null to read the archer's own draw.</summary>
    internal float? DrawOverride { get; set; }

    private void ApplyRemoteDraw(float draw) => _remoteDraw = Mathf.Clamp(draw, 0f, 1f);

    /// <summary>Poses the bow string: the two strands meet at the nock given in the hand's frame, the static
    /// string is hidden while posed, and the nocked arrow is shown when asked for.</summary>
    public void ApplyBowString(bool posed, Vector3 nockInHand, bool arrow)
    {
        if (!HoldingBow || _socketOffset == null || _heldWeaponInstance == null
            || !GodotObject.IsInstanceValid(_heldWeaponInstance))
            return;
        // Strands are rebuilt only when the held instance differs from the one they were built
        // for; a bow without string ends leaves the pose untouched.
        if ((!ReferenceEquals(_bowFor, _heldWeaponInstance) && !BuildBowString(_heldWeaponInstance))
            || _bowStaticString == null) return;
        _bowStaticString.Visible = !posed;
        _bowStrandTop.Visible = posed;
        _bowStrandBottom.Visible = posed;
        if (_bowArrow != null) _bowArrow.Visible = posed && arrow;
        if (!posed) return;
        // The nock arrives in the hand's frame, but the strands and arrow are children of the bow,
        // so it is carried through the inverse of socket-offset times weapon transform into the
        // bow's own frame.
        var nock = (_socketOffset.Transform * _heldWeaponInstance.Transform).AffineInverse() * nockInHand;
        Strand(_bowStrandTop, _bowTop, nock);
        Strand(_bowStrandBottom, _bowBottom, nock);
        if (_bowArrow != null)
            _bowArrow.Transform = new Transform3D(new Basis(Vector3.Right, -Mathf.Pi / 2), nock + Vector3.Forward * ArrowNockBehind);
    }

    /// <summary>Finds the bow's string and its ends, and adds the two strands and the nocked arrow.
    /// False when the bow has no string to pose.</summary>
    private bool BuildBowString(Node3D bow)
    {
        _bowFor = bow;
        _bowStaticString = bow.FindChild("String", true, false) as MeshInstance3D;
        if (_bowStaticString == null
            || bow.FindChild("StringTop", true, false) is not Node3D top
            || bow.FindChild("StringBottom", true, false) is not Node3D bottom)
        {
            _bowStaticString = null;
            return false;
        }
        _bowTop = top.TransformOf(bow).Origin;
        _bowBottom = bottom.TransformOf(bow).Origin;
        var material = _bowStaticString.Mesh?.SurfaceGetMaterial(0) ?? _bowStaticString.GetActiveMaterial(0);
        // One unit-high mesh is shared by both strands; Strand scales each one to its own length.
        var strandMesh = new CylinderMesh { TopRadius = 0.0022f, BottomRadius = 0.0022f, Height = 1f, RadialSegments = 6, Rings = 1 };
        if (material != null) strandMesh.Material = material;
        _bowStrandTop = new MeshInstance3D { Name = "StrandTop", Mesh = strandMesh, Visible = false };
        _bowStrandBottom = new MeshInstance3D { Name = "StrandBottom", Mesh = strandMesh, Visible = false };
        bow.AddChild(_bowStrandTop);
        bow.AddChild(_bowStrandBottom);
        // With no "arrow" item or model path the bow is still posed, only without a nocked arrow.
        string arrowPath = ItemDatabase.Has("arrow") ? ItemDatabase.Get("arrow").ModelPath : string.Empty;
        _bowArrow = arrowPath.Length > 0 && ResourceLoader.Load<PackedScene>(arrowPath) is { } scene
            ? scene.Instantiate<Node3D>()
            : null;
        if (_bowArrow != null)
        {
            _bowArrow.Name = "NockedArrow";
            _bowArrow.Visible = false;
            bow.AddChild(_bowArrow);
        }
        return true;
    }

    /// <summary>Stretches a unit-high strand mesh from one point to another.</summary>
    private static void Strand(MeshInstance3D strand, Vector3 from, Vector3 to)
    {
        var span = to - from;
        float length = (float)span.Length();
        // Coincident ends have no direction to divide by, so the strand keeps its last transform.
        if (length < 0.0001f) return;
        // The arc turns the strand's up axis onto the span, and the Y scale stretches the unit
        // cylinder to the span's length. The centered mesh is placed at the midpoint: from (0,0,0)
        // to (0,0.5,0) gives length 0.5 at (0,0.25,0).
        var basis = new Basis(BoneMath.Arc(Vector3.Up, span / length)) * Basis.FromScale(new Vector3(1, length, 1));
        strand.Transform = new Transform3D(basis, from + span * 0.5f);
    }

    private Transform3D _chairPose;
    
    private float _chairGetUpGrace;
    
    private bool _chairGetUpAsked;

    
    public long ChairId {
        get; private set;
    }

    
    public bool IsOnChair => ChairId != 0;
    
    public bool IsSittingDown => IsSittingOnGround || IsOnChair;

    
    internal void EnterChair(long chairId, Transform3D pose)
    {
        if (IsSittingOnGround) StandFromGround();
        // GlobalPosition is read only inside the tree; the entry point feeds the glide onto the
        // seat.
        _enterFrom = IsInsideTree() ? GlobalPosition : null;
        ChairId = chairId;
        _chairPose = pose;
        // During the grace, input that would stand up is ignored, so the press that sat does not
        // also get up.
        _chairGetUpGrace = GetUpGraceSeconds;
        _chairGetUpAsked = false;
        CancelAttack("seated");
        _pickupSlowdownTimer = 0f;
        if (IsCharging) CancelCharge("seated");
        CancelReload();
        IsSprinting = false;
        IsCrouching = false;
        IsAiming = false;
        Lean = 0f;
        // The held weapon is hidden for the sitting rather than left floating
        // beside the chair.
        if (_heldWeaponInstance != null) _heldWeaponInstance.Visible = false;
        PinToChair();
    }
    
    internal void LeaveChair(Vector3 standAt)
    {
        if (!IsOnChair) return;
        var from = GlobalPosition;
        ChairId = 0;
        if (_model != null) _model.Basis = new Basis(Vector3.Up, _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees));
        if (_heldWeaponInstance != null) _heldWeaponInstance.Visible = true;
        GlobalPosition = standAt;
        Velocity = Vector3.Zero;
        // The jump to the standing spot is not interpolated; the glide covers the visual move
        // instead.
        ResetPhysicsInterpolation();
        StartGlide(from - standAt);
    }

    private void KeepOutOfEnemyCamps()
    {
        var world = WorldRuntime.Current;
        var teams = TeamField.Current;
        if (world == null || teams == null) return;
        int myTeam = teams.TeamOf(GetMultiplayerAuthority()), teamCount = teams.Rules.Teams;
        if (teamCount <= 1 || myTeam <= 0) return; // unassigned: the hunt is off; no camp holds them out
        // Only camps that do not admit this team push the body out, with a 0.6 margin.
        if (!CampSites.PushOut(world.Field, GlobalPosition, camp => CampSites.Admits(camp.Team, myTeam, teamCount),
                out var outside, 0.6f)) return;
        // This is flat in Y and points from the current spot to the pushed-out spot.
        var inward = new Vector3(outside.X - GlobalPosition.X, 0f, outside.Z - GlobalPosition.Z).Normalized();
        GlobalPosition = outside;
        // A negative dot means the velocity runs back toward the camp; only that part is removed,
        // so motion along the edge survives. Velocity (0,0,-4) against direction (0,0,1) loses its
        // whole Z part.
        float against = (float)Velocity.Dot(inward);
        if (against < 0f) Velocity -= inward * against;
        double now = Time.GetTicksMsec() / 1000.0;
        // The notice repeats at most once every WardNoteSeconds (6 s) of engine time.
        if (now - _wardNotedAt > WardNoteSeconds &&
            GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is { } inventory)
        {
            _wardNotedAt = now;
            inventory.NotifyHere("The ward of another team's camp turns you back.");
        }
    }

    /// <summary>Holds the body on the chair's seat, gliding in from where it entered, and faces the model the chair's way.</summary>
    private void PinToChair()
    {
        GlobalPosition = _chairPose.Origin;
        Velocity = Vector3.Zero;
        if (_enterFrom is { } from)
        {
            _enterFrom = null;
            StartGlide(from - _chairPose.Origin);
        }
        // The yaw is measured from the chair's +Z axis, zero when it faces +Z.
        _modelYaw = (float)Mathf.Atan2(_chairPose.Basis.Z.X, _chairPose.Basis.Z.Z);
        if (_model != null) _model.Basis = _chairPose.Basis * new Basis(Vector3.Up, Mathf.DegToRad(ModelYawOffsetDegrees));
    }

    private void StepOnChair(float dt)
    {
        // Seated counts as grounded each frame, so no jump, land or fall state carries past the
        // sitting.
        JumpedThisFrame = LandedThisFrame = false;
        Medium = MovementMedium.Ground;
        _wasGrounded = true;
        TimeToLand = float.PositiveInfinity;
        IsAiming = false;
        PinToChair();
        // Glance around, nothing more.
        var basis = GetCameraBasis();
        // Clamping keeps Asin in range when rounding pushes the camera's Y past ±1.
        AimPitch = (float)Mathf.Asin(Mathf.Clamp(-basis.Z.Y, -1.0, 1.0));
        ViewDirection = -basis.Z;
        _chairGetUpGrace = Mathf.Max(0f, _chairGetUpGrace - dt);
        // A move axis over 0.5 in length counts as a request; only one request is sent per
        // sitting.
        if (_chairGetUpGrace <= 0f && !_chairGetUpAsked &&
            (JustPressed("jump") || JustPressed("interact") || MoveAxis().LengthSquared() > 0.25f))
        {
            _chairGetUpAsked = true;
            FurnitureField.Current?.RequestLeaveChair();
        }
        PublishAnimationState();
    }

    /// <summary>True when no held pose (dead, tripped, sleeping, seated or sitting) keeps the body occupied.</summary>
    public bool PoseClearable => !IsDead && !IsTripped && !IsSleeping && !IsSeated && !IsSittingDown;

    /// <summary>Where the held item's tip sits in the hand's frame.
    /// Null when nothing is held or the held item is a bow.</summary>
    public Vector3? HeldTipInHand
    {
        get
        {
            if (_socketOffset == null || _heldWeaponInstance == null
                || !GodotObject.IsInstanceValid(_heldWeaponInstance) || HoldingBow)
                return null;
            // The tip is measured once per held instance and cached.
            if (!ReferenceEquals(_tipFor, _heldWeaponInstance))
            {
                _tipFor = _heldWeaponInstance;
                _tipInItem = TipOf(_heldWeaponInstance);
            }
            var inItem = Transform3D.Identity;
            // Transforms from the weapon up to the socket offset, the offset itself excluded, are
            // composed so that intermediate nodes count.
            for (Node n = _heldWeaponInstance; n != null && !ReferenceEquals(n, _socketOffset); n = n.GetParent())
                if (n is Node3D n3) inItem = n3.Transform * inItem;
            return _socketOffset.Transform * inItem * _tipInItem;
        }
    }
    private Node3D _tipFor;
    private Vector3 _tipInItem;

    /// <summary>The point a held item delivers from: its muzzle where it has one, otherwise the
    /// farthest reach of its visuals in its own frame.</summary>
    public static Vector3 TipOf(Node3D item)
    {
        var muzzle = WeaponModules.Muzzle(item);
        if (muzzle != null) return muzzle.TransformOf(item).Origin;
        var best = Vector3.Zero;
        // With no muzzle, the AABB corner farthest from the item's origin wins, and Zero if there
        // are no meshes. A corner at (0,0,-0.9) beats one at (0.1,0.2,0).
        foreach (Node n in item.FindChildren("*", "MeshInstance3D", true, false))
            if (n is MeshInstance3D m && m.Mesh != null)
            {
                var box = m.GetAabb();
                var frame = m.TransformOf(item);
                for (int i = 0; i < 8; i++)
                {
                    var point = frame * box.GetEndpoint(i);
                    if (point.LengthSquared() > best.LengthSquared()) best = point;
                }
            }
        return best;
    }

    /// <summary>True while a visible firearm that is not drawn like a bow, the crossbow, is in hand.</summary>
    public bool HoldingCrossbow => _firearm is { Visible: true, Draws: false };

    /// <summary>A loaded, ready crossbow: the stored round on the owner's machine, the declared
    /// one on the others (like the bow's nock); false when no crossbow is in hand or it is reloading.</summary>
    public bool CrossbowLoaded =>
        HoldingCrossbow && !IsReloading
            ? (Simulated ? _heldStack is { RoundsLoaded: > 0 } : _remoteCrossbowLoaded)
            : false;
    private float _crossbowStringT;
    private float _crossbowTwang;
    private Node3D _crossbowFor;
    private MeshInstance3D _crossbowStaticString;
    private Vector3 _crossbowLeft;
    private Vector3 _crossbowRight;
    private Vector3 _crossbowNut;
    private Vector3 _crossbowRest;
    private Vector3 _crossbowBoltSeat;
    private Vector3 _crossbowSupport;
    private MeshInstance3D _crossbowStrandLeft;
    private MeshInstance3D _crossbowStrandRight;
    private Node3D _crossbowBolt;

    /// <summary>Whether the crossbow reload currently has the hands in the spanning grip.</summary>
    public bool CrossbowSpanningGrip => HoldingCrossbow && IsReloading && CrossbowReloadAt(ReloadProgress).SpanningGrip;
    
    public bool CrossbowSeatingGrip => HoldingCrossbow && IsReloading && CrossbowReloadAt(ReloadProgress).SeatingGrip;

    internal const float CrossbowSpanPitch = 0.62f;
    internal const float CrossbowSpanRoll = 0.38f;

    internal static CrossbowReloadFrame CrossbowReloadAt(float p)
    {
        // The reload as one timeline: the string spanned first, with the crossbow tilted and strained,
        // then the bolt taken and seated before the string is released.
        float p0 = Mathf.Clamp(p, 0f, 1f);
        // Phases: spanning 0.12–0.56, string released at 0.68, bolt seated 0.70–0.86, strain
        // easing in by 0.12 and out over 0.88–1. At p = 0.34 span is 0.5 and tilt peaks at
        // sin(π/2) = 1.
        float span = Mathf.SmoothStep(0.12f, 0.56f, p0);
        bool sawReleased = p0 >= 0.68f;
        float seat = Mathf.SmoothStep(0.70f, 0.86f, p0);
        float strain = Mathf.SmoothStep(0f, 0.12f, p0) * (1f - Mathf.SmoothStep(0.88f, 1f, p0));
        float tilt = p0 > 0.12f && p0 < 0.56f ? (float)Mathf.Sin(Mathf.InverseLerp(0.12f, 0.56f, p0) * Mathf.Pi) : 0f;
        bool boltVisible = p0 >= 0.1f && p0 <= 0.58f;
        bool reachingForBolt = p0 >= 0.68f && p0 <= 0.88f;
        return new CrossbowReloadFrame(span, sawReleased, seat, strain, tilt, boltVisible, reachingForBolt);
    }

    /// <summary>Where the bolt sits along the stock while it is seated: from just below the seat up to it.</summary>
    internal Vector3 CrossbowBoltAt(float s) =>
        (_crossbowBoltSeat + Vector3.Down * 0.16f + Vector3.Left * 0.012f).Lerp(_crossbowBoltSeat, Mathf.Clamp(s, 0f, 1f));

    /// <summary>A shot: the declared string unloaded and set twanging.</summary>
    private void NotifyCrossbowShot()
    {
        if (!HoldingCrossbow) return;
        _remoteCrossbowLoaded = false;
        _crossbowTwang = 1f;
    }

    /// <summary>A reload done: the declared string loaded and spanned.</summary>
    private void NotifyCrossbowReloaded()
    {
        if (!HoldingCrossbow) return;
        _remoteCrossbowLoaded = true;
        _crossbowStringT = 1f;
    }

    /// <summary>New gun (or none): parts are rebuilt by <see cref="StepCrossbowVisuals"/> on the next frame instead.</summary>
    private void ResetCrossbowVisuals()
    {
        _crossbowFor = null;
        _crossbowStaticString = null;
        _crossbowStrandLeft = _crossbowStrandRight = null;
        _crossbowBolt = null;
        _crossbowTwang = 0f;
        // With no stack the crossbow counts as loaded; otherwise the rounds in the stack decide.
        _remoteCrossbowLoaded = _heldStack == null || _heldStack.RoundsLoaded > 0;
        // This reads the flag set just above, so remote copies start spanned or slack to match.
        _crossbowStringT = CrossbowLoaded ? 1f : 0f;
    }

    /// <summary>Every frame holding a crossbow: string spanned when loaded, released (and briefly twanging) on a shot, drawn
    /// back as the reload goes, and the crossbow tilted through the spanning part of the reload.</summary>
    public void StepCrossbowVisuals(float dt)
    {
        if (!HoldingCrossbow || _heldWeaponInstance == null || !GodotObject.IsInstanceValid(_heldWeaponInstance)) return;
        if (!ReferenceEquals(_crossbowFor, _heldWeaponInstance) && !BuildCrossbowParts(_heldWeaponInstance)) return;
        bool loaded = CrossbowLoaded;
        bool reloading = IsReloading;
        var x = reloading ? CrossbowReloadAt(ReloadProgress) : default;

        // Without a reload or a load, the string falls back at 28 per second, from spanned to rest
        // in about 0.036 s.
        _crossbowStringT = reloading ? x.Span : loaded ? 1f : Mathf.MoveToward(_crossbowStringT, 0f, dt * 28f);
        // The twang dies out over 0.18 s and is cut to zero while loaded or reloading.
        _crossbowTwang = reloading || loaded ? 0f : Mathf.Max(0f, _crossbowTwang - dt / 0.18f);
        var nock = _crossbowRest.Lerp(_crossbowNut, _crossbowStringT);
        if (_crossbowTwang > 0.001f)
        {
            // This wobble of up to 0.018 shrinks with the twang as it vibrates.
            float wave = Mathf.Sin(_crossbowTwang * 90f) * _crossbowTwang * 0.018f;
            nock += Vector3.Up * wave;
        }
        _crossbowStaticString.Visible = false;
        _crossbowStrandLeft.Visible = true;
        _crossbowStrandRight.Visible = true;
        Strand(_crossbowStrandLeft, _crossbowLeft, nock);
        Strand(_crossbowStrandRight, _crossbowRight, nock);

        if (_crossbowBolt != null) // shown while loaded, and during the reload once it is taken
        {
            bool boltVisible = loaded || (reloading && x.BoltVisible);
            _crossbowBolt.Visible = boltVisible;
            if (boltVisible)
                _crossbowBolt.Transform = new Transform3D(Basis.Identity,
                    reloading ? CrossbowBoltAt(x.BoltSeatT) : _crossbowBoltSeat);
        }

        // Each frame starts from the base transform, so the tilt never piles up from frame to
        // frame.
        var rest = _crossbowBaseTransform;
        if (reloading && x.Tilt > 0.001f)
        {
            // The shake follows reload progress rather than clock time, so it replays identically
            // for the same progress.
            float strain = x.Strain > 0f ? Mathf.Sin(ReloadProgress * 60f) * 0.004f * x.Strain : 0f; // a shake as the string is spanned
            // At full tilt the roll is 0.38 rad about Up and the pitch 0.62 rad about Back.
            var basis = new Basis(Vector3.Up, -CrossbowSpanRoll * x.Tilt)
                      * new Basis(Vector3.Back, -CrossbowSpanPitch * x.Tilt);
            var offset = Vector3.Left * strain + Vector3.Down * (0.04f * x.Strain);
            _heldWeaponInstance.Transform = new Transform3D(basis, offset) * rest;
        }
        else _heldWeaponInstance.Transform = rest;
    }

    /// <summary>Where the off hand goes during the crossbow reload, in the hand's frame; null when
    /// no crossbow is being reloaded.</summary>
    public Transform3D? CrossbowReloadWristInHand
    {
        get
        {
            if (!HoldingCrossbow || !IsReloading || _socketOffset == null || _heldWeaponInstance == null) return null;
            if (!ReferenceEquals(_crossbowFor, _heldWeaponInstance) && !BuildCrossbowParts(_heldWeaponInstance)) return null;
            // The reload hand point is carried from the crossbow's frame into the hand's frame;
            // only its position is used.
            var inHand = (_socketOffset.Transform * _heldWeaponInstance.Transform) * CrossbowReloadHandLocal(ReloadProgress);
            return new Transform3D(Basis.Identity, inHand);
        }
    }
}
