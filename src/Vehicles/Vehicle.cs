using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The shared shell of drivable objects: the peer that controls a body simulates it,
/// everyone else interpolates a short delayed picture of it, and seats are handed out.
/// </summary>
/// <remarks>
/// A derivative supplies its collision shapes (<see cref="BuildShapes"/>), its seats
/// (<see cref="SeatLayout"/>) and its driving (<see cref="Simulate"/>).
/// </remarks>
public abstract partial class Vehicle : RigidBody3D
{
    private ulong _lastStrikeMs;

    public const uint VehicleLayer = 1 << 11;
    public const uint HullMask     = (1 << 0) | (1 << 6) | (1 << 7) | (1 << 9) | (1 << 11);

    private VehicleImpacts _impacts;

    // ----- Spec hooks -------------------------------------------------------------------------

    /// <summary>Builds the body's hull collision from the model (call <see cref="AddShape"/>).</summary>
    protected abstract void BuildShapes();
    /// <summary>The seats, each anchored to a node of the model.</summary>
    protected abstract IReadOnlyList<SeatSpec> SeatLayout { get; }
    /// <summary>Applies the derivative's driving forces; runs only on the peer that controls the body.</summary>
    protected abstract void Simulate(float dt);

    /// <summary>What the body is made of when it's hit — a vehicle is nearly all metal.</summary>
    protected virtual DebrisFX.Material HullMaterial => DebrisFX.Material.Metal;

    /// <summary>World point at the middle of the hull's impact box.</summary>
    internal Vector3 HullMiddle
    {
        get { var xf = GlobalTransform; var box = ImpactBox; return xf * (box?.Centre ?? Vector3.Up * 0.8f); }
    }

    /// <summary>Throttled visual reaction to an impact: sparks along the normal, a dust kick from the
    /// hull, and, for a real hit, the sound, a flash and a kick of shake.</summary>
    protected void ShowStrike(Vector3 at, Vector3 normal, float speed, float hardness)
    {
        if (LaunchOptions.Headless || !IsInsideTree()) return;
        var now = Time.GetTicksMsec();
        // Unsigned ticks: the subtraction is safe as long as the clock only moves forward. Bursts
        // of contacts within 250 ms of the last effect are swallowed, not queued.
        if (now - _lastStrikeMs < 250) return; // at most one strike effect every 250 ms
        _lastStrikeMs = now;

        // For a hardness range of 0.5..3: below 1 only a dull hit sounds. From 1 there is crash,
        // flash and shake. From 1.4 shrapnel and dark smoke are added.
        hardness = Mathf.Clamp(hardness, 0.5f, 3f);
        var n = normal.LengthSquared() > 0.001f ? normal.Normalized() : Vector3.Up;
        // Velocity under 0.5 m/s (0.25 squared) adds no directional bias to sparks and shrapnel.
        var with = LinearVelocity.LengthSquared() > 0.25f ? LinearVelocity.Normalized() : Vector3.Zero;

        ImpactFX.Sparks(at, n + with * 0.8f, Mathf.RoundToInt(14 * hardness), 4f + speed * 0.5f, 70f);
        DebrisFX.Spawn(HullMaterial, at, n, hardness);
        ImpactFX.Dust(at, Vector3.Up, new Color(0.52f, 0.47f, 0.4f, 1f),
                1.4f * hardness, Mathf.RoundToInt(5 * hardness), 1.8f, 2.5f * hardness, 0.1f);

        if (hardness >= 1f)
        {
            // The crash volume offset grows 4 per unit of hardness above 1 and tops out at 6 at
            // hardness 2.5.
            Sfx.Play(SfxCue.MetalCrash, at, Mathf.Clamp((hardness - 1f) * 4f, 0f, 6f));
            ImpactFX.Flash(at, new Color(1f, 0.7f, 0.4f, 1f), 2f * hardness, 5f, 0.12f);
            ImpactFX.Shake(at, 0.3f * hardness, 20f);
            if (hardness >= 1.4f)
            {
                ImpactFX.Shrapnel(at, n + with * 1.2f, Mathf.RoundToInt(2 * hardness), 3f + speed * 0.35f, 0.8f, HullColour, burning: false);
                ImpactFX.Dust(at, n + Vector3.Up, new Color(0.15f, 0.14f, 0.13f, 1f),
                                  1.2f * hardness, 4, 2.5f, 1.5f, 0.8f, 0.5f);
            }
        }
        else
        {
            Sfx.Play(SfxCue.HitDull, at, -2f);
        }
    }

    /// <summary>
    /// Catches the moment the record's stage drops to zero — whatever the cause — and makes the body a wreck.
    /// </summary>
    private int _seenStage = -1;

    private void WatchForWrecking()
    {
        int stage = Record.Stage;
        // A transition is only counted after a non-zero stage has been seen. A body that first
        // appears with stage 0 (already a wreck when it joined) never blasts or kicks again.
        bool wentDown = _seenStage > 0 && stage == 0;
        _seenStage = stage;
        if (!wentDown) return; // wasn't up, or this is the first look at it — a record that's already 0 isn't news

        // The blast is the authority's alone.
        var at = HullMiddle;
        // For example, a 4 m wide hull has WreckReach 2, giving a radius of 1.0. The blast radius
        // always stays between 0.8 and 1.8 m whatever the hull size.
        float radius = Mathf.Clamp(WreckReach * 0.5f, 0.8f, 1.8f);
        if (Field is { IsAuthority: true } field) field.ServerBlast(this, at, radius);

        // A kick upward with a seeded tilt, so the wreck jumps when it goes up.
        if (IsSimulating && !Freeze)
        {
            // Seeding by record id gives the same tilt on every machine that happens to simulate
            // the body, and the same one on a rerun.
            var rng = new RandomNumberGenerator { Seed = (ulong)Record.Id };
            var inertia = new Vector3(rng.RandfRange(-0.6f, 0.6f), 0f, rng.RandfRange(-1f, 1f));
            // 4.5 × Mass is an upward speed change of 4.5 m/s. It is applied off-centre by the
            // seeded offset so the wreck tips as it rises.
            ApplyImpulse(Vector3.Up * Mass * 4.5f, GlobalBasis * inertia);
        }

        if (LaunchOptions.Headless || !IsInsideTree()) return; // the rest is a show: nobody pays for it on the server

        GD.Print($"[vehicles] {Record.Id} went up at {at.Snapped(Vector3.One * 0.1f)} (size {radius:0.0})");
        ImpactFX.Explosion(at, radius, HullColour);
        var inside = ImpactBox;
        ImpactFX.LingeringFire(this, inside?.Centre ?? Vector3.Up * 0.8f, 25f, radius, inside?.Size * 0.5f);
        ImpactFX.LingeringSmoke(this, inside?.Centre ?? Vector3.Up * 0.8f, 45f, radius);
    }

    /// <summary>How far from the seat a rider steps out sideways.</summary>
    public virtual float ExitReach(Seat seat) => 1.7f;

    /// <summary>How far away a player can board from.</summary>
    public virtual float BoardReach => VehicleField.BoardReach;

    public required VehicleRecord Record { get; init; }

    public VehicleField? Field { get; set; }

    public long VehicleId => Record.Id;

    /// <summary>The model instance.</summary>
    public Node3D Model { get; private set; }

    /// <summary>How the model follows the body; see <see cref="DrawnModel"/>.</summary>
    protected DrawnModel Drawn { get; private set; }

    public IReadOnlyList<Seat> Seats => _seats;

    /// <summary>The one machine simulating the body right now.</summary>
    public long ControllerPeer { get; private set; }

    /// <summary>
    /// Peer 0 means nobody controls the body, and then no machine simulates it.
    /// </summary>
    public bool IsSimulating => ControllerPeer != 0 && ControllerPeer == NetworkService.Instance.LocalPeerId;

    public Seat? HelmSeat
    {
        get { foreach (var s in _seats) if (s.IsHelm) return s; return null; }
    }

    public PlayerController? Pilot => HelmSeat?.Occupant;

    public bool IsLocallyPiloted
    {
        get { var p = Pilot; return p is not null && ReferenceEquals(p, LocalPlayer); }
    }

    public virtual void ApplyRecord() { }

    public virtual void ToggleEngine() { }

    public bool ScreensShowHud { get; internal set; }

    public virtual bool EngineOn => false;
    public virtual bool CameraChases => false;
    public virtual bool SealedCabin => false;
    public virtual bool FreeLook => false;
    public virtual bool ChaseAllowsOrbit => false;
    public virtual bool ViewAimed => false;
    public virtual bool ViewRollsWithHull => false;
    public virtual bool ViewFreeAttitude => false;
    public virtual float SpeedFeel => 0f;

    /// <summary>The hull's box in body space (centre and size), or null for a body without one.</summary>
    protected virtual (Vector3 Centre, Vector3 Size)? ImpactBox => null;

    public virtual float CameraDistance => 12f;
    public virtual float CameraHeight => 2.4f;

    protected virtual float SpeedCeiling => 120f;
    protected virtual float SpinCeiling => 12f;

    /// <summary>Caps linear and angular speed at <see cref="SpeedCeiling"/> and <see cref="SpinCeiling"/>.</summary>
    protected void ClampRunaway(PhysicsDirectBodyState3D state)
    {
        float speed = SpeedCeiling;
        if (state.LinearVelocity.LengthSquared() > speed * speed)
            state.LinearVelocity = state.LinearVelocity.LimitLength(speed);
        float spin = SpinCeiling;
        if (state.AngularVelocity.LengthSquared() > spin * spin)
            state.AngularVelocity = state.AngularVelocity.LimitLength(spin);
    }

    /// <summary>Per-physics-tick presentation, on every machine.</summary>
    protected virtual void Present(float dt) { }

    /// <summary>How far out its body shape reaches (metres from its origin) — what an explosion is measured against.</summary>
    protected virtual float WreckReach
    {
        // Without a box, wrecks are measured against a 3 m reach.
        get { var box = ImpactBox; return box is null ? 3f : Mathf.Max(box.Value.Size.X, box.Value.Size.Z) * 0.5f; }
    }
    /// <summary>The hull's own colour, used for wreck pieces and effects.</summary>
    protected virtual Color HullColour => new(0.30f, 0.33f, 0.26f, 1f);
    /// <summary>Whether the body leaves a scorch ring on the ground when it goes up.</summary>
    protected virtual bool Scorches => true;
    /// <summary>Whether the wreck carries any scattered dressing at all (scorch+debris).</summary>
    protected virtual bool DressesWreck => true;

    /// <summary>Adds the type's own pieces (besides the shared scorch ring and box-debris pieces).</summary>
    protected virtual void AddWreckPieces(Node3D dressing, RandomNumberGenerator rng, float reach) { }

    private Node3D? _wreckDressing;

    /// <summary>
    /// Shows the wreck dressing while the record isn't repaired, and hides it again once it is
    /// (<see cref="VehicleRecord.IsRepaired"/>).
    /// </summary>
    private void UpdateWreckDressing()
    {
        if (Record.IsRepaired)
        {
            // A repaired record hides the dressing but keeps it, so a later wreck shows it again
            // without a rebuild.
            if (_wreckDressing is not null) _wreckDressing.Visible = false;
            return;
        }
        if (_wreckDressing is null)
        {
            // Without a world the dressing isn't built this tick and building is tried again next
            // tick.
            if (LaunchOptions.Headless || WorldRuntime.Current is null || !IsInsideTree() || !DressesWreck) return;
            BuildWreckDressing();
        }
        _wreckDressing!.Visible = true;
    }

    /// <summary>
    /// A scorch ring (a <see cref="Decal"/> on the ground) where the wreck stood, plus a few random
    /// pieces of the hull's colour lying around it. Purely client-side.
    /// </summary>
    private void BuildWreckDressing()
    {
        var groundWorld = WorldRuntime.Current!;
        // The XOR gives the dressing a different random stream from the wreck kick, which is
        // seeded with the bare id.
        var rng = new RandomNumberGenerator { Seed = (ulong)(Record.Id ^ 0x5C0BC4ED) };
        float reach = WreckReach;

        // Top-level and placed on the ground where the wreck stood, so the dressing stays put
        // even if the body is thrown clear.
        _wreckDressing = new Node3D { Name = "WreckDressing", TopLevel = true };
        AddChild(_wreckDressing);
        var atPos = GlobalPosition;
        // The dressing is top-level, so setting its position once pins it at the ground under the
        // body even if the body moves later.
        _wreckDressing.GlobalPosition = new Vector3(atPos.X, groundWorld.HeightAt(atPos.X, atPos.Z), atPos.Z);

        float scorchSize = Scorches ? Mathf.Max(reach * 1.5f, 3.5f) : 0f;
        if (Scorches)
            _wreckDressing.AddChild(new Decal
            {
                Name = "Scorch",
                Size = new Vector3(scorchSize * 2f, 6f, scorchSize * 2f), // tall enough to cover the terrain's height range
                TextureAlbedo = ScorchTexture(),
                Modulate = new Color(1f, 1f, 1f, 0.92f),
                AlbedoMix = 1f,
                CullMask = 1u << 11,
                Rotation = new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f),
                UpperFade = 0.2f,
                LowerFade = 0.6f,
            });

        var paint = new StandardMaterial3D { AlbedoColor = HullColour.Darkened(0.15f), Roughness = 0.8f };
        int count = rng.RandiRange(7, 12);
        for (int i = 0; i < count; i++)
        {
            // Two of every three pieces are thin painted plates and every third is a chunky
            // dark-metal block.
            bool plate = i % 3 != 2;
            var size = plate
                ? new Vector3(rng.RandfRange(0.25f, 0.9f), rng.RandfRange(0.02f, 0.04f), rng.RandfRange(0.18f, 0.6f))
                : new Vector3(rng.RandfRange(0.1f, 0.3f), rng.RandfRange(0.08f, 0.22f), rng.RandfRange(0.1f, 0.3f));
            AddWreckPiece(new BoxMesh { Size = size }, plate ? paint : DarkMetal(), rng, reach, size.Y * 0.5f);
        }

        AddWreckPieces(_wreckDressing, rng, reach);

        // The count subtracts one for the scorch decal, so it is off by one when Scorches is
        // false.
        GD.Print($"[vehicles] wreck dressing for {Record.Id} at {_wreckDressing.GlobalPosition.Snapped(Vector3.One * 0.1f)}: " +
                 $"scorch {scorchSize * 2f:0.0} m, {_wreckDressing.GetChildCount() - 1} piece(s)");
    }

    /// <summary>Drops one piece somewhere in a ring around the wreck's spot, settled onto the ground there.</summary>
    /// <remarks>
    /// <paramref name="halfHeight"/> keeps it from sinking into the ground by half its own height;
    /// <paramref name="tilt"/> replaces the random tilt and heading.
    /// </remarks>
    protected void AddWreckPiece(Mesh mesh, Material material, RandomNumberGenerator rng, float reach, float halfHeight,
        Vector3? tilt = null)
    {
        if (_wreckDressing is null) return;
        var groundWorld = WorldRuntime.Current; if (groundWorld is null) return;

        float angle = rng.RandfRange(0f, Mathf.Tau);
        float dist = rng.RandfRange(reach * 0.7f, reach * 1.8f);
        var wAt = _wreckDressing.GlobalPosition; // the dressing's own origin is where the wreck stood, snapped to the ground
        float x = wAt.X + Mathf.Cos(angle) * dist, z = wAt.Z + Mathf.Sin(angle) * dist;
        var piece = new MeshInstance3D
        {
            Name = $"Debris{_wreckDressing.GetChildCount()}",
            Mesh = mesh, MaterialOverride = material, TopLevel = true,
        };
        _wreckDressing.AddChild(piece);
        var t = tilt ?? new Vector3(rng.RandfRange(-0.25f, 0.25f), rng.RandfRange(0f, Mathf.Tau), rng.RandfRange(-0.25f, 0.25f));
        piece.GlobalTransform = new Transform3D(Basis.FromEuler(t, EulerOrder.Yxz),
            new Vector3(x, groundWorld.HeightAt(x, z) + halfHeight - 0.02f, z));
    }

    private static StandardMaterial3D? _darkMetal, _rubber;

    /// <summary>A single near-black metal, shared by every wreck.</summary>
    protected static StandardMaterial3D DarkMetal() => _darkMetal ??= new StandardMaterial3D
    {
        AlbedoColor = new Color(0.11f, 0.11f, 0.11f, 1f), Metallic = 0.6f, Roughness = 0.55f,
    };

    /// <summary>A single near-black rubber, shared by every wreck for abandoned tyres.</summary>
    protected static StandardMaterial3D Rubber() => _rubber ??= new StandardMaterial3D
    {
        AlbedoColor = new Color(0.07f, 0.07f, 0.07f, 1f), Roughness = 0.95f,
    };

    private static ImageTexture? _scorchTexture;

    /// <summary>
    /// One scorch mark shared by every vehicle wreck: a soft, noise-warbled circular mask over a
    /// brown-to-black gradient with a black core. Built once in code.
    /// </summary>
    private static ImageTexture ScorchTexture()
    {
        if (_scorchTexture is not null) return _scorchTexture;
        var img = Image.CreateEmpty(256, 256, false, Image.Format.Rgba8);
        var noise = new FastNoiseLite { Seed = 9127, Frequency = 0.035f, FractalOctaves = 4 };
        for (int py = 0; py < 256; py++)
        for (int px = 0; px < 256; px++)
        {
            // The pixel centre is mapped into -1..1. Radius 1 is the texture's edge, and warbled
            // noise of ±0.28 makes the rim ragged.
            float u = (px + 0.5f) / 256f * 2f - 1f, v = (py + 0.5f) / 256f * 2f - 1f;
            float radial = Mathf.Sqrt(u * u + v * v);
            float warbled = radial + noise.GetNoise2D(px, py) * 0.28f;
            float mask = 1f - Mathf.SmoothStep(0.78f, 0.9f, warbled);
            float color = 1f - Mathf.SmoothStep(0.15f, 0.8f, warbled);
            var black = new Color(0.035f, 0.032f, 0.03f, 1f);
            var brown = new Color(0.16f, 0.11f, 0.07f, 1f);
            var c = brown.Lerp(black, color);
            img.SetPixel(px, py, new Color(c.R, c.G, c.B, mask));
        }
        _scorchTexture = ImageTexture.CreateFromImage(img);
        return _scorchTexture;
    }

    // ----- Seats ------------------------------------------------------------------------------

    protected readonly record struct SeatSpec(string Node, string Label, bool Helm, bool ArmsFree = false,
        bool Standing = false, bool Heated = false);

    public sealed class Seat
    {
        public required Vehicle Vehicle { get; init; }
        public required int Index       { get; init; }
        /// <summary>The model node the seat is anchored to.</summary>
        public string Node              { get; init; } = "";
        public required string Label    { get; init; }
        public required bool IsHelm     { get; init; }
        public bool ArmsFree    { get; init; }
        public bool Standing    { get; init; }
        public bool Heated      { get; init; }
        public required Transform3D Local { get; init; }

        public PlayerController? Occupant { get; internal set; }
        public long OccupantPeer          { get; internal set; }
        public bool IsFree                => OccupantPeer == 0;

        /// <summary>
        /// Where a player beside this seat can stand, in the body's frame: out to the side the seat
        /// sits on (or the side its basis faces, for a seat on the centre line).
        /// </summary>
        public Vector3 ExitLocal
        {
            get
            {
                var o = Local.Origin;
                var back = -Local.Basis.Z;
                // The exit side follows the seat's own side of the centre line. A seat within 10
                // cm of it uses the side its basis leans to, and right (+X) when that is also
                // ambiguous.
                float sx = Mathf.Abs(o.X) > 0.1f ? Mathf.Sign(o.X) : Mathf.Abs(back.X) > 0.5f ? Mathf.Sign(back.X) : 1f;
                return new Vector3(o.X, 0f, o.Z) + new Vector3(sx * Vehicle.ExitReach(this), 0f, 0f);
            }
        }
    }

    private readonly List<Seat> _seats = new();

    /// <summary>
    /// Offset, in the seat's frame, from the seat anchor to where a seated rider's origin goes;
    /// standing seats don't use it.
    /// </summary>
    [Export]
    public Vector3 SeatPelvisOffset { get; set; } = new(0f, 0.5f, -0.12f);

    // ----- Lifecycle --------------------------------------------------------------------------

    public override void _Ready()
    {
        CollisionLayer = VehicleLayer;
        CollisionMask = HullMask;
        // A sleeping body would not respond to a rider's first inputs.
        CanSleep = false;              // it has to be ready the instant someone sits down
        ContinuousCd = true;
        FreezeMode = FreezeModeEnum.Kinematic;
        Freeze = true;
        ProcessPhysicsPriority = 10;

        var scene = ResourceLoader.Load<PackedScene>(Record.Spec.Model, cacheMode: ResourceLoader.CacheMode.Reuse);
        Model = scene?.Instantiate() as Node3D ?? new Node3D();
        Model.Name = "Model";
        AddChild(Model);
        Drawn = DrawnModel.Attach(this, Model);
        if (!LaunchOptions.Headless) CockpitScreens.Attach(this, Model);

        BuildShapes();
        BuildSeats();

        if (!LaunchOptions.Headless)
        {
            CollectGlow(Model);
            SetGlow(false);
            CollectGlass(Model); // once: `_glassPanes` is what StepGlass walks, not the model tree
        }

        // A body without an impact box gets no impact sweeps.
        if (ImpactBox is { } box) _impacts = new VehicleImpacts(this, box.Centre, box.Size);

        AddToGroup("vehicles");
    }

    /// <summary>
    /// Builds one convex collider per <c>Hull_</c> mesh in the imported model, then removes that mesh,
    /// so the collision silhouette follows the model's own hull shapes.
    /// </summary>
    /// <returns>Whether any were found; a caller with no shapes of its own falls back to this.</returns>
    protected bool BuildHullsFromModel()
    {
        var found = new List<MeshInstance3D>();
        void Find(Node n, List<MeshInstance3D> into)
        {
            foreach (var child in n.GetChildren())
            {
                if (child is MeshInstance3D m && child.Name.ToString().StartsWith("Hull_", StringComparison.Ordinal)) into.Add(m);
                Find(child, into);
            }
        }
        Find(Model, found);

        foreach (var mi in found)
        {
            // Empty hull meshes are skipped but still removed from the tree only if they have
            // geometry. An empty one stays in the model.
            if (mi.Mesh is null || mi.Mesh.GetSurfaceCount() == 0) continue;
            var toBody = RelativeTransform(mi, this);
            var points = new List<Vector3>();
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                foreach (var v in mi.Mesh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Vertex].AsVector3Array())
                    points.Add(toBody * v);
            // Points are baked into body space, so the shape uses the identity transform.
            AddShape(new ConvexPolygonShape3D { Points = points.ToArray() }, Transform3D.Identity);

            // The hull mesh is only a collider source; it isn't drawn.
            mi.GetParent().RemoveChild(mi);
            mi.QueueFree();
        }
        return found.Count > 0;
    }

    /// <summary>Adds one collision shape to the body.</summary>
    protected void AddShape(Shape3D shape) => AddShape(shape, Transform3D.Identity);

    protected void AddShape(Shape3D shape, Transform3D at)
    {
        AddChild(new CollisionShape3D { Shape = shape, Transform = at });
    }

    private void BuildSeats()
    {
        int index = 0;
        foreach (var spec in SeatLayout)
        {
            if (Model.FindChild(spec.Node, recursive: true, owned: false) is not Node3D anchor)
            {
                GD.PrintErr($"[{GetType().Name}] seat anchor '{spec.Node}' is missing from the model.");
                continue;
            }
            _seats.Add(new Seat
            {
                Vehicle = this,
                Index = index++,
                Node = spec.Node,
                Label = spec.Label,
                IsHelm = spec.Helm,
                ArmsFree = spec.ArmsFree,
                Standing = spec.Standing,
                Heated = spec.Heated,
                Local = RelativeTransform(anchor, this),
            });
        }
    }

    /// <summary>Composes the transforms from <paramref name="node"/> up to <paramref name="ancestor"/>.</summary>
    protected internal Transform3D RelativeTransform(Node3D node, Node3D ancestor)
    {
        var t = Transform3D.Identity;
        for (Node3D? n = node; n is not null && !ReferenceEquals(n, ancestor); n = n.GetParent() as Node3D)
        {   // the model's own step is its drawn local, not its live transform
            // The model node is composed with DrawnModel's local, so seats and hulls are measured
            // against where the model is drawn.
            t = (ReferenceEquals(n, Model) && Drawn is not null ? Drawn.Local : n.Transform) * t;
        }
        return t;
    }

    /// <summary>
    /// Puts <paramref name="player"/> (of <paramref name="peer"/>) into seat <paramref name="index"/>,
    /// clearing any other seat that peer held and unseating whoever sat there before.
    /// </summary>
    internal void AssignSeat(int index, long peer, PlayerController? player, bool eject = false)
    {
        // An out-of-range index is ignored, leaving all seats as they were.
        if (index < 0 || index >= _seats.Count) return;
        var seat = _seats[index];
        var previous = seat.Occupant;

        // Peer 0 means an empty seat, so clearing a seat never strips other seats.
        if (peer != 0)
        {
            foreach (var other in _seats)
            {
                if (!ReferenceEquals(other, seat) && other.OccupantPeer == peer)
                {
                    other.OccupantPeer = 0;
                    other.Occupant = null;
                    OnSeatChanged(other);
                }
            }
        }

        // A previous occupant who already moved to another seat of this vehicle stays in it.
        bool movedWithin = previous is not null && IsInstanceValid(previous)
            && previous.CurrentSeat is { } current && !ReferenceEquals(current, seat)
            && ReferenceEquals(current.Vehicle, this);
        // The previous occupant is only unseated if still in this seat. Someone who moved to
        // another seat of this vehicle keeps their collision exception.
        if (previous is not null && IsInstanceValid(previous) && !ReferenceEquals(previous, player) && !movedWithin)
        {
            RemoveCollisionExceptionWith(previous);
            previous.RemoveCollisionExceptionWith(this);
            if (ReferenceEquals(previous.CurrentSeat, seat)) ApplySeatExit(seat, previous, eject);
        }

        seat.OccupantPeer = peer;
        seat.Occupant = player;
        if (player is not null)
        {
            AddCollisionExceptionWith(player);
            player.AddCollisionExceptionWith(this);
            player.EnterSeat(seat);
            // The new rider is pinned at once rather than on the next physics tick, so they never
            // show a frame at their boarding spot.
            PinOccupants(GlobalTransform);
        }
        OnSeatChanged(seat);
        SetGlow(Pilot is not null);
    }

    /// <summary>A seat's occupant changed.</summary>
    protected virtual void OnSeatChanged(Seat seat) { }

    // ----- Glow (emissive lights on the model) ----------------------------------------------

    private readonly record struct Glow(StandardMaterial3D Material, float Energy);

    private readonly List<Glow> _glow = new();
    private bool? _glowOn;

    /// <summary>Whether a derivative handles this mesh's emission itself; such meshes are left out of <see cref="SetGlow"/>.</summary>
    protected virtual bool OwnsGlow(MeshInstance3D mesh) => false;

    private void CollectGlow(Node node)
    {
        if (node is MeshInstance3D mi && mi.Mesh is not null && !OwnsGlow(mi))
        {
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                if (mi.Mesh.SurfaceGetMaterial(s) is StandardMaterial3D mat && mat.EmissionEnabled)
                {
                    // A copy for this body, so switching its glow leaves other users of the material alone.
                    var glow = (StandardMaterial3D)mat.Duplicate();
                    mi.SetSurfaceOverrideMaterial(s, glow);
                    _glow.Add(new Glow(glow, mat.EmissionEnergyMultiplier));
                }
            }
        }
        foreach (var child in node.GetChildren()) CollectGlow(child);
    }

    private void SetGlow(bool on)
    {
        // _glowOn starts null, so the first call always writes the materials.
        if (_glowOn == on) return;
        _glowOn = on;
        foreach (var g in _glow)
            g.Material.EmissionEnergyMultiplier = on ? g.Energy : 0f;
    }

    // ----- Where players are relative to the body -------------------------------------------

    /// <summary>Whether this point is inside the body's impact box, with a 0.3 m margin.</summary>
    public bool Encloses(Vector3 point)
    {
        var xf = GlobalTransform;
        var box = ImpactBox;
        if (box is not { } b) return false;
        var local = xf.AffineInverse() * point - b.Centre;
        var half = b.Size * 0.5f + new Vector3(0.3f, 0.3f, 0.3f);
        return Mathf.Abs(local.X) < half.X && Mathf.Abs(local.Y) < half.Y && Mathf.Abs(local.Z) < half.Z;
    }

    /// <summary>The outside point a character near <paramref name="point"/> steps out at.</summary>
    public Vector3 WayOut(Vector3 point)
    {
        Seat? nearest = null;
        float bestD = float.MaxValue;
        foreach (var s in _seats)
        {
            float d = (GlobalTransform * s.Local.Origin).DistanceSquaredTo(point);
            if (d < bestD) { bestD = d; nearest = s; }
        }
        return nearest is not null ? StandingPoint(nearest) : point + GlobalBasis.X * 3f;
    }

    /// <summary>
    /// Where a rider leaving <paramref name="seat"/> ends up: beside the seat on the ground, or for a
    /// boat, on dry land to either side if there is any, otherwise standing up in the boat.
    /// </summary>
    public Vector3 StandingPoint(Seat seat)
    {
        if (this is Boat)
        {
            var world = WorldRuntime.Current;
            if (world is not null)
            {
                float halfBeam = ImpactBox is { } box ? box.Size.X * 0.5f : 1.5f;
                foreach (float margin in new[] { 1f, 1.8f, 2.8f })
                {
                    foreach (float side in new[] { 1f, -1f })
                    {
                        var at = GlobalTransform * new Vector3(side * (halfBeam + margin), 0f, seat.Local.Origin.Z);
                        float ground = world.HeightAt(at.X, at.Z);
                        // Ground above 0.1 counts as dry land. Margins are tried outward and
                        // starboard before port, and the first dry point found wins.
                        if (ground > 0.1f) return new Vector3(at.X, ground + 0.05f, at.Z);
                    }
                }
            }
            float lift = seat.Standing ? 0.4f : 1.1f;
            return GlobalTransform * (seat.Local.Origin + Vector3.Up * lift);
        }

        var exit = GlobalTransform * seat.ExitLocal;
        // The ray runs from 2 m above to 3 m below the exit point on layer 1 only, and ignores the
        // body's own collider.
        var query = PhysicsRayQueryParameters3D.Create(exit + Vector3.Up * 2f, exit + Vector3.Down * 3f, 1u);
        query.Exclude = new Godot.Collections.Array<Rid> { GetRid() };
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
        if (hit.Count > 0) return hit["position"].AsVector3() + Vector3.Up * 0.05f;
        return exit;
    }

    /// <summary>
    /// The free seat to board from <paramref name="from"/> within <paramref name="reach"/>; with an eye
    /// and look direction, the one nearest the line of sight wins.
    /// </summary>
    public Seat? NearestFreeSeat(Vector3 from, float reach, Vector3? eye = null, Vector3? look = null)
    {
        Seat? best = null;
        float bestScore = float.MaxValue;
        foreach (var seat in _seats)
        {
            if (!seat.IsFree) continue;
            var at = GlobalTransform * (seat.Local.Origin + Vector3.Up * 0.45f);
            float dist = from.DistanceTo(at);
            // A seat's reach counts half a metre beyond the given reach.
            if (dist > reach + 0.5f) continue;
            float score = dist;
            if (eye is { } e && look is { } l)
            {
                var toSeat = at - e;
                float along = Mathf.Max(0f, toSeat.Dot(l));
                // With an eye and a look, the score is the seat's distance from the line of sight
                // plus a tenth of its distance, so the seat being looked at beats a nearer one. A
                // look vector that isn't unit length would distort the score.
                score = (toSeat - l * along).Length() + 0.1f * dist;
            }
            if (score < bestScore) { bestScore = score; best = seat; }
        }
        return best;
    }

    public Seat? SeatOf(PlayerController player)
    {
        foreach (var seat in _seats)
            if (ReferenceEquals(seat.Occupant, player)) return seat;
        return null;
    }

    /// <summary>Pins every living occupant to their seat in <paramref name="body"/>'s frame.</summary>
    private void PinOccupants(Transform3D body)
    {
        foreach (var seat in _seats)
        {
            var rider = seat.Occupant;
            if (rider is null || !IsInstanceValid(rider) || rider.IsDead) continue;
            var at = body * seat.Local;
            at.Basis = at.Basis.Orthonormalized();
            // A seated rider's origin sits at the anchor minus the pelvis offset in seat space. A
            // standing rider stands at the anchor itself.
            at.Origin -= at.Basis * (seat.Standing ? Vector3.Zero : SeatPelvisOffset);
            rider.PinToSeat(at);
        }
    }

    /// <summary>Read on every use, not cached: the local player may attach after the vehicle is ready.</summary>
    protected static PlayerController? LocalPlayer => PlayerController.Local;

    /// <summary>How far the local rider's interact hold has filled, 0..1.</summary>
    public float LeaveProgress => _interactHeld <= 0 ? 0f : Mathf.Clamp(_interactHeld / LeaveHoldSeconds, 0f, 1f);

    private float _interactHeld = -1f;
    private bool _leaveSent, _waitForRelease;
    private Seat? _seatSeen;

    /// <summary>
    /// Whether a seat is left by holding interact for <see cref="LeaveHoldSeconds"/> rather than by a press.
    /// </summary>
    protected virtual bool MustHoldToLeave(Seat seat) => false;
    public bool LeavingNeedsCare(Seat seat) => MustHoldToLeave(seat);

    /// <summary>How long interact must be held to leave.</summary>
    public const float LeaveHoldSeconds = 0.55f;

    /// <summary>Per-frame input for the seat the local player sits in.</summary>
    protected virtual void RiderKeys(Seat seat) { }

    /// <summary>
    /// How warm this body's cabin is, 0..1: rises while the engine runs and falls while it's off.
    /// </summary>
    public float CabinHeat { get; private set; }

    /// <summary>
    /// What a body in this cabin is breathing: never colder than outside, pulled up to
    /// <see cref="CabinHeatedC"/> as <see cref="CabinHeat"/> warms.
    /// </summary>
    public const float CabinHeatedC = 21f;
    /// <summary>
    /// For example, outside 0 °C at CabinHeat 0.5 gives 10.5 °C. When it is warmer outside than 21
    /// °C the outside air wins.
    /// </summary>
    public float CabinAirC(float outsideC) => Mathf.Max(outsideC, Mathf.Lerp(outsideC, CabinHeatedC, CabinHeat));

    private const float CabinWarmUpSeconds = 60f, CabinCoolDownSeconds = 240f;
    private float _glassClear = 0f;           // 0 = solid, 1 = as clear as the world is; what StepGlass eases toward
    private const float GlassFadeSeconds = 0.15f;
    private const float GlassInsideRange = 2.2f; // how close, in metres, the camera has to be to the seat's eye point to count as inside

    /// <summary>
    /// Reads input for the seat the local player is sitting in and drives the leave request.
    /// </summary>
    public override void _Process(double delta)
    {
        float dt = (float)delta;
        PresentFrame(dt);
        StepGlass(dt);

        // The cabin warms from cold to full in 60 s and cools back down over 240 s.
        CabinHeat = EngineOn ? Mathf.Min(1f, CabinHeat + dt / CabinWarmUpSeconds)
                             : Mathf.Max(0f, CabinHeat - dt / CabinCoolDownSeconds);

        var pc = LocalPlayer;
        var mine = pc is not null ? SeatOf(pc) : null;
        if (pc is null || mine is null || !pc.InputEnabled || pc.IsDead)
        {
            _interactHeld = -1f; _leaveSent = false; _seatSeen = null;
            return;
        }

        // After a change of seat, Interact must be released before it counts again. Otherwise the
        // press that boarded would immediately leave.
        if (!ReferenceEquals(mine, _seatSeen)) // a new seat: a held Interact isn't a fresh press yet
        {
            _seatSeen = mine; _interactHeld = -1f; _waitForRelease = true;
        }
        if (_waitForRelease)
        {
            _waitForRelease = Input.IsActionPressed(Interned.Name("interact"));
            return;
        }

        RiderKeys(mine);

        if (Input.IsActionJustPressed(Interned.Name("interact"), exactMatch: false))
        {
            _interactHeld = 0f;
            _leaveSent = false;
        }
        if (_interactHeld >= 0f && Input.IsActionPressed(Interned.Name("interact"), exactMatch: false))
        {
            _interactHeld += (float)delta;
            if (_interactHeld >= LeaveHoldSeconds && !_leaveSent)
            {
                _leaveSent = true;
                Field?.RequestLeave(this);
            }
        }
        else if (_interactHeld >= 0f)
        {
            // A short press leaves a seat that doesn't need a hold.
            if (!_leaveSent && _interactHeld < LeaveHoldSeconds && !MustHoldToLeave(mine)) Field?.RequestLeave(this);
            _interactHeld = -1f;
        }
    }

    // ----- Cab glass: fades while the local player's camera is inside the cabin -------------

    private readonly List<MeshInstance3D> _glassPanes = new();

    private void CollectGlass(Node node)
    {
        if (node is MeshInstance3D mi && mi.Mesh is { } mesh && mesh.GetSurfaceCount() > 0)
        {
            // A mesh counts as glass only if every one of its surfaces is transparent and named as
            // glass or window.
            bool allTransparent = true;
            for (int s = 0; s < mesh.GetSurfaceCount() && allTransparent; s++)
                allTransparent = mi.GetActiveMaterial(s) is BaseMaterial3D m
                    && m.Transparency != BaseMaterial3D.TransparencyEnum.Disabled && IsGlassName(m.ResourceName);
            if (allTransparent) _glassPanes.Add(mi);
        }
        foreach (var child in node.GetChildren()) CollectGlass(child);
    }

    // Glass or window materials, but not damage overlays.
    private static bool IsGlassName(string name) =>
        !name.Contains("Damage", StringComparison.OrdinalIgnoreCase)
        && (name.Contains("Glass", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Window", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The body's transform as drawn: the model's global transform with the drawn model's local offset taken off.
    /// </summary>
    protected internal Transform3D DrawnBody => Model.GlobalTransform * Drawn.Local.AffineInverse();

    /// <summary>Turns the drawn model about a pivot.</summary>
    internal void TurnDrawn(Vector3 pivot, Basis turn) => Drawn.TurnAbout(pivot, turn);

    private void StepGlass(float dt)
    {
        if (_glassPanes.Count == 0) return;

        bool inside = false;
        if (LocalPlayer?.CurrentSeat is { } seat && ReferenceEquals(seat.Vehicle, this)
            && GetViewport().GetCamera3D() is { } cam)
        {
            var eyeWorld = DrawnBody * (seat.Local.Origin + new Vector3(0f, 0.7f, 0f)); // the seated head height
            inside = cam.GlobalPosition.DistanceTo(eyeWorld) < GlassInsideRange;
        }
        float target = inside ? 1f : 0f;
        // Once the glass reaches its target the panes are no longer written each frame.
        if (Mathf.IsEqualApprox(_glassClear, target)) return;

        // A full fade takes 0.15 s and is smoothstepped, so it starts and ends gently.
        _glassClear = Mathf.MoveToward(_glassClear, target, dt / GlassFadeSeconds);
        float eased = Mathf.SmoothStep(0f, 1f, _glassClear);
        foreach (var pane in _glassPanes) pane.Transparency = eased;
    }

    // ----- Telemetry the UI reads -----------------------------------------------------------

    public Vector3 Motion => IsSimulating ? LinearVelocity : _proxyVelocity;
    private Vector3 _proxyVelocity;
    public float Rpm { get; protected set; }
    public float Throttle { get; protected set; }

    /// <summary>Where a seated rider's hands go, if this vehicle places them.</summary>
    public virtual bool HandTargets(Seat seat, out Vector3 left, out Vector3 right)
    { left = right = Vector3.Zero; return false; }

    /// <summary>Where a seated rider's feet go, if this vehicle places them.</summary>
    public virtual bool FootTargets(Seat seat, out Vector3 left, out Vector3 right)
    { left = right = Vector3.Zero; return false; }
    public int StateFlags { get; protected set; }

    public virtual float RequestedTurn => 0f;
    public virtual float NormalizedTurnRate => 0f;
    public virtual float ThrottleMeter => Throttle;
    public virtual float BrakeMeter => 0f;
    /// <summary>
    /// Pitch is the nose's climb: the Y part of forward (-Z). It is clamped so rounding can't push
    /// Asin past ±1.
    /// </summary>
    public virtual float PitchAngle => Mathf.Asin(Mathf.Clamp((-GlobalBasis.Z).Y, -1f, 1f));
    public virtual float RollAngle => Mathf.Asin(Mathf.Clamp(-GlobalBasis.X.Y, -1f, 1f));

    public virtual float PitchDemand => 0f;
    public virtual float RollDemand => 0f;

    /// <summary>True while a boost is on.</summary>
    public virtual bool BoostActive => false;

    public virtual bool HandbrakeActive => false;
    public virtual bool ParkingBrakeActive => false;

    /// <summary>Per-frame presentation, on every machine regardless of who's seated where.</summary>
    protected virtual void PresentFrame(float dt) { }

    /// <summary>Takes the engine telemetry the controlling peer sent. Ignored while simulating locally.</summary>
    internal void ReceiveTelemetry(float rpm, float throttle, int flags)
    {
        if (IsSimulating) return;
        Rpm = rpm; Throttle = throttle; StateFlags = flags;
    }

    /// <summary>The controlling machine changed.</summary>
    internal virtual void OnControlChanged() { }

    // ----- What crosses the wire ------------------------------------------------------------

    private float _sendTimer;

    private int _stillTicks, _sentFlags;
    private float _sentThrottle, _sentRpm;
    private const int StillSnapshotEvery = 6;

    /// <summary>
    /// Whether this tick's snapshot is worth sending: a body at rest whose telemetry hasn't changed
    /// since the last send only goes out every <see cref="StillSnapshotEvery"/>th tick.
    /// </summary>
    private bool SnapshotDue()
    {
        // The short-circuit order matters. _stillTicks only counts up while every rest condition
        // holds, and any motion or telemetry change falls through to a send. A resting body
        // therefore goes out every 6th send slot, i.e. 5 times a second at the 30 Hz send rate.
        if (LinearVelocity.LengthSquared() < 0.01f && AngularVelocity.LengthSquared() < 0.01f
            && StateFlags == _sentFlags && Mathf.Abs(Throttle - _sentThrottle) < 0.02f
            && Mathf.Abs(Rpm - _sentRpm) < 0.02f
            && ++_stillTicks < StillSnapshotEvery) return false;

        _stillTicks = 0;
        _sentFlags = StateFlags; _sentThrottle = Throttle; _sentRpm = Rpm;
        return true;
    }

    /// <summary>Hands the body to <paramref name="peer"/>'s machine; a machine taking over starts from the last seen velocity.</summary>
    internal void SetController(long peer)
    {
        ControllerPeer = peer;
        // Old samples and the clock offset belong to the previous sender. Keeping them would blend
        // the old controller's timeline into the new one's.
        _buffer.Clear(); _hasClockOffset = false;
        OnControlChanged();
        bool mine = IsSimulating;
        // Only the simulating machine runs physics. Everyone else holds the body kinematic so
        // PlayBack can set its transform directly.
        Freeze = !mine;
        if (mine)
        {
            Unbury();
            // _proxyVelocity is the last velocity seen from the previous sender. Handing control
            // to this machine keeps the body moving instead of stopping it dead.
            LinearVelocity = _proxyVelocity;   // start where it was last seen going, not from a standstill
            AngularVelocity = Vector3.Zero;
        }
    }

    /// <summary>
    /// Lifts a freshly-simulating body clear of the ground or a floor it sits inside, by the depth of
    /// its deepest underside point below the terrain height or a downward ray hit.
    /// </summary>
    private void Unbury()
    {
        var world = WorldRuntime.Current;
        var space = GetWorld3D()?.DirectSpaceState;
        // Either source alone is enough. Terrain height covers open ground and the ray covers
        // floors and other collidable surfaces.
        if (world is null && space is null) return;

        var local = Underside();
        var xf = GlobalTransform;
        float deepest = 0f;
        foreach (var p in local)
        {
            var w = xf * p;
            float surface = world?.HeightAt(w.X, w.Z) ?? float.MinValue;
            if (space is not null)
            {
                var q = PhysicsRayQueryParameters3D.Create(w + Vector3.Up * 1.5f, w + Vector3.Down * 3f,
                    (1u << 0) | (1u << 6) | (1u << 9));
                q.Exclude = new Godot.Collections.Array<Rid> { GetRid() };
                var hit = space.IntersectRay(q);
                if (hit.Count > 0) surface = Mathf.Max(surface, hit["position"].AsVector3().Y);
            }
            // float.MinValue stays only when neither the terrain nor the ray gave a surface. Such
            // points are skipped so they can't dominate the depth.
            if (surface > float.MinValue) deepest = Mathf.Max(deepest, surface - w.Y);
        }
        if (deepest < 0.05f) return;
        GlobalPosition += Vector3.Up * (deepest + 0.05f);
        ResetPhysicsInterpolation(); // a teleport, not a movement: no smearing one frame into the next
        GD.Print($"[vehicles] {VehicleId} was {deepest:0.00} m into the ground/floor; lifted clear");
    }

    /// <summary>
    /// The lower points of every enabled collision shape: box corners, convex points, and a
    /// cylinder's bottom centre and rim.
    /// </summary>
    private List<Vector3> Underside()
    {
        var points = new List<Vector3>();
        foreach (var child in GetChildren())
        {
            if (child is not CollisionShape3D cs || cs.Shape is not { } shape || cs.Disabled) continue;
            var xf = cs.Transform;
            switch (shape)
            {
                case BoxShape3D box:
                {
                    var half = box.Size * 0.5f;
                    for (int i = 0; i < 8; i++)
                        points.Add(xf * new Vector3(
                            (i & 1) != 0 ? half.X : -half.X, (i & 2) != 0 ? half.Y : -half.Y, (i & 4) != 0 ? half.Z : -half.Z));
                    break;
                }
                case ConvexPolygonShape3D convex:
                    foreach (var v in convex.Points) points.Add(xf * v);
                    break;
                case CylinderShape3D cyl:
                    float halfH = cyl.Height * 0.5f;
                    points.Add(xf * new Vector3(0, -halfH, 0));
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.Tau / 8;
                        points.Add(xf * new Vector3(Mathf.Cos(a) * cyl.Radius, -halfH, Mathf.Sin(a) * cyl.Radius));
                    }
                    break;
            }
        }

        // Keep every point within half a metre of the lowest one.
        float lowest = float.MaxValue;
        foreach (var p in points) lowest = Mathf.Min(lowest, p.Y);
        // Only points within 0.5 m of the lowest one count as underside. Roof and upper hull
        // points never decide how deep the body is buried.
        return points.FindAll(p => p.Y < lowest + 0.5f);
    }

    // ----- Shoves ---------------------------------------------------------------------------

    /// <summary>Upper bound on a single shove's impulse.</summary>
    public const float MaxShoveImpulse = 3000f;
    private const float MaxShoveDeltaV = 1.2f;
    private const float MinShoveDeltaV = 0.8f;
    /// <summary>How long <see cref="RecentlyShoved"/> stays true, in seconds.</summary>
    private const float ShoveGrace = 0.8f;
    private float _shovedFor;
    public bool RecentlyShoved => _shovedFor > 0f;

    internal void Bump() => _shovedFor = Mathf.Max(_shovedFor, ShoveGrace);

    /// <summary>Applies a shove whose speed change is kept between a floor and a ceiling.</summary>
    internal void ApplyShove(Vector3 impulse, Vector3 point)
    {
        if (!IsSimulating) return;
        // The ceiling is whichever is smaller: 3000 N·s, or a 1.2 m/s change of speed for this
        // mass. For a 1500 kg body that is min(3000, 1800) = 1800.
        impulse = impulse.LimitLength(Mathf.Min(MaxShoveImpulse, Mass * MaxShoveDeltaV));
        float quarter = Mass * MinShoveDeltaV;
        float magnitude = impulse.Length();
        // Any non-zero shove is raised to at least a 0.8 m/s change, e.g. 1200 N·s for 1500 kg, so
        // a light touch still visibly moves the body. A zero impulse stays zero.
        if (magnitude > 0.001f && magnitude < quarter) impulse *= quarter / magnitude;
        ApplyImpulse(impulse, point - GlobalPosition);
        _shovedFor = ShoveGrace;
        GD.Print($"[vehicles] {VehicleId} shoved {impulse.Length():0} N·s");
    }

    /// <summary>
    /// Applies a blast impulse at a world point, uncapped; ignored unless this machine simulates an
    /// unfrozen body and the impulse is finite.
    /// </summary>
    internal void ApplyBlast(Vector3 impulse, Vector3 point)
    {
        if (!IsSimulating || Freeze) return;
        if (!impulse.IsFinite()) return;
        ApplyImpulse(impulse, point - GlobalPosition);
        _shovedFor = ShoveGrace;
    }

    // ----- Motion: who steers it, and what everyone else is shown ---------------------------

    /// <summary>The clock everything on the wire is stamped in.</summary>
    internal static double PhysicsClock => Engine.GetPhysicsFrames() / (double)Engine.PhysicsTicksPerSecond;

    private readonly record struct Snapshot(double At, Vector3 Position, Quaternion Rotation, Vector3 Velocity);

    private readonly List<Snapshot> _buffer = new();

    /// <summary>One sample of where the controlling machine says the body is.</summary>
    internal void Receive(double at, Vector3 position, Quaternion rotation, Vector3 velocity)
    {
        // Samples still arrive on the controlling machine, but they are ignored because they are
        // only its own past.
        if (IsSimulating) return; // a machine never paints its own echo on top of itself
        // How far behind this machine's clock the samples land: smoothed, but reset on a large jump.
        double rawOffset = PhysicsClock - at;
        // The offset is how far this machine's physics clock runs ahead of the sender's stamps. A
        // jump of more than 0.25 s (a hitch or a new controller) snaps it. Anything smaller is
        // eased in at 5% per sample, so jitter in arrival times doesn't shake the render time.
        if (!_hasClockOffset || Math.Abs(rawOffset - _clockOffset) > 0.25)
        {
            _clockOffset = rawOffset; _hasClockOffset = true;
        }
        else
        {
            _clockOffset += (rawOffset - _clockOffset) * 0.05;
        }
        // Arrival order isn't stamp order. An older or equal stamp would break the ascending order
        // that PlayBack's bracket search relies on, so it is dropped after it has still fed the
        // clock offset.
        if (_buffer.Count > 0 && at <= _buffer[^1].At) return; // drop anything not newer than the last sample
        _buffer.Add(new Snapshot(at, position, rotation.Normalized(), velocity));
        // At most 8 samples are kept. At 30 sends a second that is about a quarter second of
        // history, more than the 100 ms render delay needs.
        if (_buffer.Count > 8) _buffer.RemoveAt(0);
    }

    /// <summary>Puts the body directly at <paramref name="position"/>/<paramref name="rotation"/> (a respawn, a teleport) and drops the buffered samples.</summary>
    internal void Park(Vector3 position, Quaternion rotation)
    {
        _buffer.Clear();
        _proxyVelocity = Vector3.Zero;
        GlobalTransform = new Transform3D(new Basis(rotation.Normalized()), position);
        if (IsSimulating)
        {
            LinearVelocity = Vector3.Zero;
            AngularVelocity = Vector3.Zero;
        }
        ResetPhysicsInterpolation();
    }

    private double _clockOffset;
    private bool _hasClockOffset;

    private void PlayBack()
    {
        if (_buffer.Count == 0) return;
        // Render 100 ms behind the sender's clock, as measured by the smoothed offset.
        double at = PhysicsClock - _clockOffset - VehicleField.InterpolationDelay;

        // Find the pair of samples bracketing the render time; default to the whole buffer.
        var from = _buffer[0];
        var to = _buffer[^1];
        for (int i = 0; i < _buffer.Count - 1; i++)
        {
            // The pair defaults to the first and newest sample. A render time earlier than every
            // sample therefore lerps with a negative fraction that the clamp turns into the oldest
            // pose.
            if (_buffer[i].At <= at && _buffer[i + 1].At >= at) { from = _buffer[i]; to = _buffer[i + 1]; break; }
        }

        Vector3 pos;
        Quaternion rot;
        // Once the render time passes the newest sample, the body is extrapolated along that
        // sample's velocity. The lead is capped at 250 ms, so a stalled sender leaves the body
        // drifting at most a quarter second ahead rather than flying off.
        if (at >= to.At) // past the newest sample: carry its velocity on for at most 250 ms
        {
            float ahead = Mathf.Min((float)(at - to.At), 0.25f);
            pos = to.Position + to.Velocity * ahead;
            rot = to.Rotation;
        }
        else if (to.At <= from.At) // nothing to blend between
        {
            pos = to.Position; rot = to.Rotation;
        }
        else
        {
            // For example, samples at 10.00 and 10.033 with a render time of 10.02 give t ≈ 0.6.
            // The clamp only matters when the default pair doesn't bracket the render time.
            float t = Mathf.Clamp((float)((at - from.At) / (to.At - from.At)), 0f, 1f);
            pos = from.Position.Lerp(to.Position, t);
            rot = from.Rotation.Slerp(to.Rotation, t);
        }
        // The newest sample's velocity, not the blended one, is what Motion reports and what a
        // takeover starts from in SetController.
        _proxyVelocity = to.Velocity;
        GlobalTransform = new Transform3D(new Basis(rot), pos);
        while (_buffer.Count > 2 && _buffer[1].At < at) _buffer.RemoveAt(0);
    }

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;
        if (IsSimulating)
        {
            // The shove grace only counts down on the simulating machine, so RecentlyShoved is
            // only meaningful there.
            if (_shovedFor > 0f) _shovedFor = Mathf.Max(0f, _shovedFor - dt);
            HoldAboveAnalyticGround();
            Simulate(dt);
            StepWater(dt);
            _impacts?.Sweep(LinearVelocity);
            _sendTimer -= dt;
            if (_sendTimer <= 0f)
            {
                // Sends are spaced at 1/30 s regardless of the physics tick rate. SnapshotDue may
                // still skip a slot.
                _sendTimer = 1f / VehicleField.SnapshotRate;
                if (SnapshotDue()) Field?.SendSnapshot(this);
            }
        }
        else PlayBack();

        Present(dt);
        UpdateWreckDressing();
        // The wreck check runs on every machine, so each one shows its own effects, while
        // ServerBlast is left to the authority.
        WatchForWrecking();

        // Riders follow whatever the body just did, every tick.
        PinOccupants(GlobalTransform);
    }

    /// <summary>
    /// Stops the simulated body from sinking below the analytic heightfield where there's no
    /// collidable terrain, and removes the downward part of its velocity.
    /// </summary>
    private void HoldAboveAnalyticGround()
    {
        var world = WorldRuntime.Current;
        if (world is null) return;
        var position = GlobalPosition;
        float ground = world.HeightAt(position.X, position.Z);
        // The hold acts only when the body is below the heightfield. Where streamed collision
        // exists it only steps in once the body is more than 1 m under, so real terrain colliders
        // win near the surface.
        if (position.Y >= ground || (world.Streamer?.HasCollisionAt(position) ?? false) && position.Y > ground - 1f) return;
        GlobalPosition = new Vector3(position.X, ground, position.Z);
        var velocity = LinearVelocity;
        if (velocity.Y >= 0f) return;
        // Downward speed is removed and horizontal speed bled by 10%. The removed speed is what
        // OnGroundImpact reports.
        LinearVelocity = new Vector3(velocity.X * 0.9f, 0f, velocity.Z * 0.9f);
        OnGroundImpact(-velocity.Y);
    }

    /// <summary>Called only on the simulating peer when the ground hold clears downward velocity.</summary>
    protected virtual void OnGroundImpact(float speed) { }

    // ----- Water: buoyancy, flooding and the air intake -------------------------------------

    private const float LiftDry = 1.3f;
    private const float LiftFlooded = 0.45f;
    private const float DragRate = 1.6f;
    private const float SpinDrag = 2f;
    private const uint WaterLayer = 1u << 4;
    private const float MaxWaterFlow = 15f;
    private bool _drownedTold;

    private static readonly Vector2[] KeelProbes =
    {
        new(0f, 0f), new(-0.8f, -0.8f), new(0.8f, -0.8f), new(-0.8f, 0.8f), new(0.8f, 0.8f),
    };

    private readonly List<WaterVolume> _inland = new();

    /// <summary>Where the engine takes its air.</summary>
    protected virtual Vector3 AirIntake => new(0f, 1f, 0f); // body-local

    /// <summary>How long it takes for the body to fill once it's in the water.</summary>
    protected virtual float FloodSeconds => 12f;

    /// <summary>Called each tick the running engine's intake is under water.</summary>
    protected virtual void DrownEngine() { }

    /// <summary>A derivative's own extra behaviour while in the water.</summary>
    protected virtual void InWaterStep(float dt, float surfaceAtCentre) { }

    /// <summary>0..1: how far the body has filled with water.</summary>
    public float Flooded { get; protected set; }
    /// <summary>True while any keel probe is under water.</summary>
    public bool InWater { get; protected set; }
    /// <summary>True for a body that handles its own buoyancy; the generic water step is skipped.</summary>
    protected virtual bool FloatsItself => false;

    /// <summary>In the water but not yet fully flooded.</summary>
    protected bool AfloatAndSettling => InWater && Flooded < 0.98f;

    private void StepWater(float dt)
    {
        if (ImpactBox is not { } box) return; // a body with no hull box has nothing to float or drown
        var (localCenter, size) = box;
        var xf = GlobalTransform;
        float keel = localCenter.Y - size.Y * 0.5f;

        // Which inland water volumes the keel is in, for SurfaceAt to fold in.
        FindInlandWater(xf * new Vector3(localCenter.X, keel + 0.2f, localCenter.Z));
        // Inland volumes are still collected for a self-floating body, because SurfaceAt and
        // WaterFlowAt read them.
        if (FloatsItself) return;

        float probeDepth = Mathf.Max(size.Y, 0.1f);
        float lifted = 0f; int probes = 0;
        foreach (var p in KeelProbes)
        {
            var probe = new Vector3(localCenter.X + p.X * size.X * 0.5f, keel, localCenter.Z + p.Y * size.Z * 0.5f);
            var world = xf * probe;
            if (!SurfaceAt(world, out float surface)) continue;
            // Submersion is measured against the hull height, so depth runs 0..1 per probe. The
            // 0.1 floor keeps a flat box from dividing by zero.
            float under = Mathf.Clamp(surface - world.Y, 0f, probeDepth);
            if (under <= 0f) continue;
            float depth = under / probeDepth;
            ++probes; lifted += depth;
            // Each of the 5 probes carries a fifth of the lift. Fully submerged and dry, the total
            // is 1.3 × weight, so the body rises. Fully flooded it is 0.45 × weight, so it sinks.
            ApplyForce(Vector3.Up * (Mathf.Lerp(LiftDry, LiftFlooded, Flooded) * Mass * 9.81f / KeelProbes.Length * depth),
                world - GlobalPosition);
        }
        InWater = probes > 0;
        // Out of the water the hull drains from full to empty in 120 s. The drowned message is
        // re-armed for the next immersion.
        if (!InWater) { Flooded = Mathf.MoveToward(Flooded, 0f, dt / 120f); _drownedTold = false; return; }

        float frac = lifted / KeelProbes.Length;
        ApplyCentralForce(-LinearVelocity * Mass * DragRate * frac);          // water resists the hull's way
        AngularVelocity *= Mathf.Max(0f, 1f - SpinDrag * frac * dt);          // and its turning

        // Even a barely wet hull floods at 0.3 per FloodSeconds. Fully submerged it floods at 1.3,
        // e.g. 12 / 1.3 ≈ 9.2 s to fill with the default.
        Flooded = Mathf.Min(1f, Flooded + dt * (0.3f + frac) / Mathf.Max(FloodSeconds, 0.1f));

        // A running engine whose intake is under water drowns.
        var intakeWorld = xf * AirIntake;
        if (EngineOn && SurfaceAt(intakeWorld, out float intakeSurface) && intakeSurface > intakeWorld.Y)
        {
            DrownEngine();
            if (!_drownedTold) { _drownedTold = true; Field?.Tell(Pilot, "Water in the air intake: the engine has drowned."); }
        }

        SurfaceAt(xf * localCenter, out float surfaceAtCentre);
        InWaterStep(dt, surfaceAtCentre);
    }

    /// <summary>True while the air intake isn't under water.</summary>
    protected bool IntakeClear
    {
        get
        {
            var world = GlobalTransform * AirIntake;
            return !SurfaceAt(world, out float surface) || surface <= world.Y;
        }
    }

    /// <summary>
    /// Whether there's water at a world point, and the height of its (wave) surface: the sea from
    /// <see cref="WaterSystem"/> (or sea level 0 where the terrain is below it when there is none),
    /// raised by any inland volume the hull is in.
    /// </summary>
    protected bool SurfaceAt(Vector3 point, out float surface)
    {
        surface = float.NegativeInfinity;
        var ws = WaterSystem.Instance;
        if (ws is not null)
        {
            if (ws.HasWaterAt(point)) surface = ws.GetWaveHeight(point);
        }
        else
        {
            var world = WorldRuntime.Current;
            if (world is not null && world.HeightAt(point.X, point.Z) < 0f) surface = 0f; // no WaterSystem on this world: sea level is y = 0
        }
        // Inland volumes can only raise the surface above the sea, never lower it. A freed volume
        // is skipped rather than read.
        foreach (var w in _inland)
            if (GodotObject.IsInstanceValid(w)) surface = Mathf.Max(surface, w.SurfaceAt(point));

        return surface > float.NegativeInfinity;
    }

    /// <summary>
    /// Like <see cref="SurfaceAt"/>, but with the sea's calm water level instead of its wave height.
    /// </summary>
    protected bool CalmSurfaceAt(Vector3 point, out float level)
    {
        level = float.NegativeInfinity;
        var ws = WaterSystem.Instance;
        if (ws is not null)
        {
            if (ws.HasWaterAt(point)) level = ws.WaterLevel;
        }
        else
        {
            var world = WorldRuntime.Current;
            if (world is not null && world.HeightAt(point.X, point.Z) < 0f) level = 0f;
        }
        foreach (var w in _inland)
            if (GodotObject.IsInstanceValid(w)) level = Mathf.Max(level, w.SurfaceAt(point));
        return level > float.NegativeInfinity;
    }

    /// <summary>
    /// Surface current at a world point: the sea's flow plus that of any inland volume the hull is
    /// in, capped at <see cref="MaxWaterFlow"/>.
    /// </summary>
    protected Vector3 WaterFlowAt(Vector3 point)
    {
        var flow = Vector3.Zero;
        var ws = WaterSystem.Instance;
        if (ws is not null && ws.HasWaterAt(point))
        {
            ws.SampleWater(point, out _, out _, out var down);
            flow = down;
        }
        foreach (var w in _inland) if (GodotObject.IsInstanceValid(w)) flow += w.Flow;

        return flow.LimitLength(MaxWaterFlow);
    }

    /// <summary>Collects the inland water volumes (not the sea) at a point.</summary>
    private void FindInlandWater(Vector3 at)
    {
        _inland.Clear();
        var s = GetWorld3D()?.DirectSpaceState; if (s is null) return;
        foreach (var r in Rays.At(s, at, WaterLayer, true, 4))
            if (r["collider"].As<GodotObject>() is WaterVolume w && w is not WaterSystem) _inland.Add(w);
    }
}
