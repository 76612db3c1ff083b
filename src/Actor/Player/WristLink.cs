using System.Collections.Generic;
using Godot;
using Zalteno.Core.Client.Hud;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// A watch cuffed around the LeftLowerArm with a glowing face on it.
///
/// The strap is a cylinder sized to the measured arm. The watch is a case with lugs,
/// a dark plate, a glowing dial and a crown. The strap and watch are hidden while
/// another skinned mesh covers the wrist. Every tick the dial's glow reads the same
/// HudProjection values the full-screen HUD does, but only for the local wearer.
///
/// Sizes are scaled off the forearm length, so the watch fits any rig.
/// </summary>
public sealed partial class WristLink : Node3D
{
    const string ForearmBone = "LeftLowerArm";
    const string HandBone = "LeftHand";

    // How far along the forearm the cuff sits: past the elbow, clear of the hand.
    const float Along = 0.93f;

    static readonly Color Glow = new(0.42f, 0.86f, 0.92f, 1f);

    /// <summary>
    /// The dial's emission energy when the link is idle, and on every remote wearer.
    /// </summary>
    const float RestingGlow = 1.3f;

    CylinderMesh _strap;
    Node3D _watch;
    MeshInstance3D _caseBody;
    StandardMaterial3D _emitter;
    Skeleton3D _skeleton;
    int _forearm;

    // Local arm frame, captured from the bone rest: `axis` along the arm, `dorsal` the
    // back of the wrist.
    Vector3 _axis;
    Vector3 _dorsal;
    float _forearmLength;
    float _width;
    double _time;
    double _coverTimer;

    // The signature of the other skinned meshes on the model: coverage is re-measured
    // only when it changes (checked every CoverCheckSeconds, not every frame).
    ulong _outfitSignature;
    const double CoverCheckSeconds = 0.5;
    public PlayerController Wearer { get; set; }

    /// <summary>
    /// The strap inner radius we ended up with — the measured arm plus breathing room,
    /// clamped, not the raw estimate.
    /// </summary>
    public float Radius { get; private set; }

    bool Local => Wearer is not null && Wearer.Simulated && IsInstanceValid(Wearer);

    public static WristLink Attach(Skeleton3D skeleton, PlayerController wearer)
    {
        int forearm = skeleton.FindBone(ForearmBone);
        int hand = skeleton.FindBone(HandBone);
        if (forearm < 0 || hand < 0) return null;

        // The hand's rest origin, in the forearm's space, gives both the forearm's direction and
        // its length.
        Vector3 axis = skeleton.GetBoneRest(hand).Origin;
        float length = (float)axis.Length();
        // Degenerate rest pose: nothing to measure against, and a watch on a bone we
        // cannot place is worse than no watch.
        if (length <= 0.0001f) return null;
        axis /= length;

        // World up expressed in the forearm's rest frame, keeping only its part
        // perpendicular to the arm.
        Transform3D forearmRest = skeleton.GetBoneGlobalRest(forearm);
        // Inverting the orthonormalized rest basis brings world up into bone space, so the watch
        // faces up when the arm is at rest.
        Vector3 dorsal = forearmRest.Basis.Orthonormalized().Inverse() * Vector3.Up;
        dorsal = (dorsal - axis * dorsal.Dot(axis)).Normalized();

        var anchor = new BoneAttachment3D { Name = "WristLinkAttachment", BoneName = ForearmBone };
        // The link hangs under a BoneAttachment3D, so it follows the forearm's animated pose.
        skeleton.AddChild(anchor);

        var link = new WristLink
        {
            Name = "WristLink",
            Wearer = wearer,
            _skeleton = skeleton,
            _forearm = forearm,
            _axis = axis,
            _dorsal = dorsal,
            _forearmLength = length,
        };
        anchor.AddChild(link);
        link.Build();
        return link;
    }

    void Build()
    {
        // Frame for the cuff: the arm axis through the strap's hole, the watch on the
        // dorsal side.
        Vector3 bitangent = _axis.Cross(_dorsal).Normalized();
        // The basis columns put the cylinder's height axis (Y) along the arm and +Z on the back of
        // the wrist, and the origin sits 93% of the way toward the hand.
        Transform = new Transform3D(new Basis(bitangent, _axis, _dorsal), _axis * _forearmLength * Along);

        // A 0.26 forearm gives scale 1, so a 0.026 forearm halves every part.
        float scale = _forearmLength / 0.26f;
        _width = 0.022f * scale;

        var cuff = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.035f, 0.037f, 0.04f),
            Roughness = 0.8f,
        };
        var caseSteel = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.16f, 0.17f, 0.18f),
            Metallic = 0.85f,
            Roughness = 0.32f,
        };
        var bezel = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.010f, 0.012f, 0.014f),
            Metallic = 0.2f,
            Roughness = 0.08f,
        };
        _emitter = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.02f, 0.05f, 0.055f),
            EmissionEnabled = true,
            Emission = Glow,
            // The procedural face, rings and ticks baked into one texture.
            EmissionTexture = FaceTexture(),
            EmissionEnergyMultiplier = RestingGlow,
            Roughness = 0.1f,
        };

        _strap = new CylinderMesh { Height = _width, RadialSegments = 20, Rings = 1 };
        AddChild(new MeshInstance3D { Name = "Strap", Mesh = _strap, MaterialOverride = cuff, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });

        _watch = new Node3D { Name = "Watch" };
        AddChild(_watch);

        float thickness = 0.011f * scale;

        _caseBody = Part(_watch, new BoxMesh { Size = new Vector3(0.04f * scale, 0.044f * scale, thickness) }, caseSteel, Vector3.Zero);
        // Each lug spans 0.021 to 0.029·scale from the centre, overlapping the case edge at 0.022
        // so no gap shows.
        foreach (float dir in new float[] { -1f, 1f })
        {
            // Lugs on both long ends of the case, toward the strap.
            Part(_watch, new BoxMesh { Size = new Vector3(0.026f * scale, 0.008f * scale, thickness * 0.6f) },
                caseSteel, new Vector3(0, dir * 0.025f * scale, -thickness * 0.15f));
        }
        // The plate's top is 0.00135·scale above the case face and the dial is 0.0016·scale, so
        // the dial clears the plate and does not z-fight with it.
        Part(_watch, new BoxMesh { Size = new Vector3(0.036f * scale, 0.040f * scale, 0.0015f * scale) }, bezel,
            new Vector3(0, 0, thickness * 0.5f + 0.0006f * scale));
        // The glowing dial, just above the dark plate.
        Part(_watch, new PlaneMesh { Size = new Vector2(0.031f * scale, 0.035f * scale), Orientation = PlaneMesh.OrientationEnum.Z },
            _emitter, new Vector3(0, 0, thickness * 0.5f + 0.0016f * scale));
        // Turned a quarter turn about Z, the crown's axis points along X, poking out past the case
        // side at 0.02·scale.
        Part(_watch, new CylinderMesh { TopRadius = 0.0028f * scale, BottomRadius = 0.0028f * scale, Height = 0.004f * scale, RadialSegments = 10 },
            caseSteel, new Vector3(0.0215f * scale, 0.004f * scale, 0), new Basis(Vector3.Back, Mathf.Pi / 2f));

        Fit(Measure());
    }

    static MeshInstance3D Part(Node3D parent, Mesh mesh, Material material, Vector3 at, Basis? turn = null)
    {
        var m = new MeshInstance3D { Mesh = mesh, MaterialOverride = material, Transform = new Transform3D(turn ?? Basis.Identity, at), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        parent.AddChild(m);
        return m;
    }

    /// <summary>
    /// The dial face: an outer ring, a hub and a ring of ticks, in grey on a faint
    /// floor, used as the emission texture.
    /// </summary>
    static ImageTexture FaceTexture()
    {
        // Coordinates are normalized against the texture size.
        const int px = 64;
        var image = Image.CreateEmpty(px, px, false, Image.Format.Rgba8);
        for (int py = 0; py < px; py++)
        {
            for (int ix = 0; ix < px; ix++)
            {
                // Sampling pixel centres puts x and y in -0.5..0.5, so the ring at 0.38 fits
                // inside the edges.
                float x = (ix + 0.5f) / px - 0.5f;
                float y = (py + 0.5f) / px - 0.5f;
                float radius = Mathf.Sqrt(x * x + y * y);
                float ring = Mathf.Clamp(1f - Mathf.Abs(radius - 0.38f) / 0.035f, 0f, 1f);
                float hub = Mathf.Clamp(1f - radius / 0.07f, 0f, 1f);
                // There are twelve ticks at radius 0.30, each about 0.26 rad wide and centred on a
                // multiple of 30°.
                float crossover = Mathf.Abs(radius - 0.30f) < 0.03f
                    && Mathf.PosMod(Mathf.Atan2(y, x) + 0.13f, Mathf.Tau / 12f) < 0.26f
                    ? 0.7f : 0f;
                // The 0.06 floor keeps unlit parts faintly glowing; peaks reach 1.06 and saturate
                // in the 8-bit image.
                float lit = Mathf.Max(Mathf.Max(ring, hub), crossover) + 0.06f;
                image.SetPixel(ix, py, new Color(lit, lit, lit));
            }
        }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Size the strap to the measured arm radius and lift the watch onto its outside.
    /// </summary>
    void Fit(float radius)
    {
        Radius = radius;

        if (_strap is not null)
        {
            _strap.TopRadius = radius * 1.04f;
            _strap.BottomRadius = radius * 1.04f;
        }
        if (_watch is not null && _caseBody.Mesh is BoxMesh caseMesh)
        {
            // Distance from the arm axis to the watch's centre.
            _watch.Position = new Vector3(0, 0, radius * 1.04f + caseMesh.Size.Z * 0.45f);
        }
    }

    /// <summary>
    /// The avatar's skin for this rig — the MeshInstance3D under the skeleton named
    /// like the skeleton's parent with a trailing "Rig" stripped.
    /// </summary>
    MeshInstance3D BodySkin()
    {
        string model = _skeleton.GetParent()?.Name ?? string.Empty;
        // A parent named XRig looks for a mesh named X under the skeleton.
        string owner = model.EndsWith("Rig", System.StringComparison.Ordinal) ? model[..^3] : model;
        var mesh = _skeleton.GetNodeOrNull<MeshInstance3D>(owner);
        return mesh?.Mesh is null || mesh.Skin is null ? null : mesh;
    }

    /// <summary>
    /// Hides the watch while another visible skinned mesh (a sleeve) covers the wrist.
    /// </summary>
    void HideUnderSleeves(double delta)
    {
        _coverTimer -= delta;
        if (_coverTimer > 0) return;
        _coverTimer = CoverCheckSeconds;

        MeshInstance3D body = BodySkin();
        // Without a parent, the search covers only the skeleton's own subtree.
        Node arena = _skeleton.GetParent() ?? (Node)_skeleton;

        // One walk builds the signature and collects the meshes to measure.
        var others = new List<MeshInstance3D>();
        // Seeding with 17 makes even an outfit with no other meshes hash to 17, not the initial
        // zero, so the first check always runs and sets visibility. The multiply wraps on
        // overflow, and the result depends on the order FindChildren returns.
        ulong signature = 17;
        foreach (Node n in arena.FindChildren("*", "MeshInstance3D", true, false))
        {
            if (n is not MeshInstance3D other || other.Mesh is null || other.Skin is null
                || other == body || !other.Visible || IsAncestorOf(other)) continue;
            others.Add(other);
            unchecked { signature = signature * 31 + other.GetInstanceId(); }
        }

        // The signature changes exactly when the outfit does.
        if (signature == _outfitSignature) return;
        _outfitSignature = signature;

        bool cover = false;
        foreach (MeshInstance3D other in others)
        {
            // Fewer than six vertices in the band do not count as a sleeve, so a few stray
            // vertices cannot hide the watch.
            cover |= Around(other) >= 6;
        }

        Visible = !cover;
    }

    /// <summary>
    /// How many of one mesh's vertices, taken into the forearm's bind space, lie inside
    /// the band the strap occupies and within half a forearm length of the arm axis.
    /// </summary>
    int Around(MeshInstance3D mesh)
    {
        if (!TryBindPose(mesh.Skin, out Transform3D toBone)) return 0;

        float capEnd = _forearmLength * Along;
        float capRadius = _forearmLength * 0.5f;

        int count = 0;
        for (int s = 0; s < mesh.Mesh.GetSurfaceCount(); s++)
        {
            Godot.Collections.Array arrays = mesh.Mesh.SurfaceGetArrays(s);
            var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            arrays.Dispose();
            foreach (Vector3 vertex in vertices)
            {
                Vector3 local = toBone * vertex;
                float along = (float)local.Dot(_axis);
                if (Mathf.Abs(along - capEnd) > _width * 0.5f) continue;
                if ((local - _axis * along).Length() < capRadius) count++;
            }
        }
        return count;
    }

    /// <summary>
    /// The arm's radius at the cuff: the largest distance from the arm axis of the body
    /// skin's vertices in the band around the cuff's station, plus breathing room and
    /// clamped. Without a usable body skin, a fixed fraction of the forearm length.
    /// </summary>
    float Measure()
    {
        float station = _forearmLength * Along;
        // The extra 1% of forearm length widens the band past the strap's edges, so skin flaring
        // just beyond the cuff still sets the radius.
        float bandHalf = _width * 0.5f + _forearmLength * 0.01f;
        float capRadius = _forearmLength * 0.5f;

        float skirt = 0f;
        MeshInstance3D body = BodySkin();
        if (body is not null && TryBindPose(body.Skin, out Transform3D toBone))
        {
            for (int s = 0; s < body.Mesh.GetSurfaceCount(); s++)
            {
                Godot.Collections.Array arrays = body.Mesh.SurfaceGetArrays(s);
                var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                arrays.Dispose();
                foreach (Vector3 v in vertices)
                {
                    Vector3 world = toBone * v;
                    float along = (float)world.Dot(_axis);
                    if (Mathf.Abs(along - station) > bandHalf) continue;
                    float radius = (float)(world - _axis * along).Length();
                    // Vertices beyond half a forearm length from the axis belong to other body
                    // parts and are ignored.
                    if (radius < capRadius && radius > skirt) skirt = radius;
                }
            }
        }

        // For a 0.26 forearm the result is clamped to 0.0208..0.13 after adding 0.0031 of room,
        // and the fallback without a skin is 0.0338.
        return skirt > 0f
            ? Mathf.Clamp(skirt + _forearmLength * 0.012f, _forearmLength * 0.08f, capRadius)
            : _forearmLength * 0.13f;
    }

    /// <summary>The bind pose matching our bone, by index or (equally valid) by name.</summary>
    bool TryBindPose(Godot.Skin skin, out Transform3D toBone)
    {
        string name = _skeleton.GetBoneName(_forearm);
        for (int b = 0; b < skin.GetBindCount(); b++)
        {
            if (skin.GetBindBone(b) == _forearm || skin.GetBindName(b) == name)
            {
                toBone = skin.GetBindPose(b);
                return true;
            }
        }
        toBone = Transform3D.Identity;
        return false;
    }

    // ── Tick ──

    public override void _Process(double delta)
    {
        HideUnderSleeves(delta);
        if (_emitter is null) return;
        // Only the local wearer's face follows the link; a remote wearer's dial stays
        // at the resting glow.
        if (!Local) { _emitter.EmissionEnergyMultiplier = RestingGlow; return; }
        _time += delta;

        // Same source as the HUD: the boot pulse raises the glow, and glitch moments
        // dim it on some frames.
        float boot = HudProjection.LiveBoot;
        float glitch = HudProjection.LiveGlitch;

        // The boot term is 8·boot·(1−boot), so if boot runs from 0 to 1 it adds nothing at either
        // end and peaks at boot 0.5, giving 1.3 + 2 = 3.3.
        float glow = RestingGlow + 2f * boot * (1f - boot) * 4f;
        // Time is cut into 28 steps per second and every third step is dimmed, so during a glitch
        // about nine 1/28-second flickers a second drop the glow to 15%, e.g. 1.3 becomes 0.195.
        if (glitch > 0.05f && ((int)(_time * 28) % 3) == 0)
        {
            glow *= 0.15f;
        }

        _emitter.EmissionEnergyMultiplier = glow;
    }
}
