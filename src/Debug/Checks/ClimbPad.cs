using System;
using System.Globalization;
using System.Linq;
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// The verification climb pad. Launched with <c>--climbpad=DEGREES</c> or
/// <c>--climbpad=DEGREES,SURFACE</c>, it spawns a fixed-length walkable ramp under
/// the player, rising in front of them at the requested incline. The requested
/// surface is exposed as <see cref="Surface"/>.
///
/// The pad attributes slope by construction. The ramp is a driver, not a sensor:
/// it owns no gameplay, and it runs only when the verification flag is present.
/// </summary>
public static class ClimbPad
{
    // Length/width: defaults 120 m x 30 m. `--climbpad-length=` / `--climbpad-width=`
    // override, clamped to sane bounds.
    private static readonly float Length = ReadLength();
    private static readonly float Width = ReadWidth();
    private const float Thick = 0.6f;

    /// <summary>
    /// Args must stay declared above Surface, because static initializers run in textual order and
    /// ReadSurface reads Args. Length and Width run before Args is set, so their readers call
    /// OS.GetCmdlineUserArgs themselves.
    /// </summary>
    private static readonly string[] Args = OS.GetCmdlineUserArgs();

    /// <summary>The pad surface named after the comma, if one was: --climbpad=30,wet.</summary>
    public static readonly GroundSurface? Surface = ReadSurface();

    private const float Lift = 15f;

    public static bool Wanted(out float degrees)
    {
        degrees = 0f;
        var a = Args.FirstOrDefault(a => a.StartsWith("--climbpad=", StringComparison.Ordinal));
        // A missing flag or an unparsable value before the first comma returns false, leaving
        // degrees at 0.
        return a != null && float.TryParse(a["--climbpad=".Length..].Split(',')[0],
            NumberStyles.Float, CultureInfo.InvariantCulture, out degrees);
    }

    private static float ReadLength()
    {
        var a = OS.GetCmdlineUserArgs().FirstOrDefault(
            a => a.StartsWith("--climbpad-length=", StringComparison.Ordinal));
        // An unparsable or absent value gives 120 m, and anything outside 20 to 6000 m is clamped,
        // so a length of 5 becomes 20.
        return Mathf.Clamp(a != null && float.TryParse(
            a["--climbpad-length=".Length..], NumberStyles.Float,
            CultureInfo.InvariantCulture, out float v) ? v : 120f, 20f, 6000f);
    }

    private static float ReadWidth()
    {
        var a = OS.GetCmdlineUserArgs().FirstOrDefault(
            a => a.StartsWith("--climbpad-width=", StringComparison.Ordinal));
        return Mathf.Clamp(a != null && float.TryParse(
            a["--climbpad-width=".Length..], NumberStyles.Float,
            CultureInfo.InvariantCulture, out float v) ? v : 30f, 10f, 2000f);
    }

    private static float Across()
    {
        var a = Args.FirstOrDefault(a => a.StartsWith("--climbpad-across=", StringComparison.Ordinal));
        // The sideways tilt is not clamped, and it defaults to 0 degrees.
        return a != null && float.TryParse(a["--climbpad-across=".Length..],
            NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
    }

    private static GroundSurface? ReadSurface()
    {
        // Without a parsable --climbpad= degree value there is no surface, and a name that does
        // not parse falls back to grass.
        if (!Wanted(out _)) return null;
        var spec = Args.First(a => a.StartsWith("--climbpad=", StringComparison.Ordinal))["--climbpad=".Length..];
        var parts = spec.Split(',');
        return Enum.TryParse(parts.Length > 1 ? parts[1] : "grass", true, out SurfaceKind kind)
            ? GroundSurface.Of(kind) : GroundSurface.Of(SurfaceKind.Grass);
    }

    /// <summary>Build one block, then put the player onto it.</summary>
    public static void Place(RigidBody3D body, float degrees)
    {
        var f = body.GlobalBasis;
        var flat = -f.Z;
        flat.Y = 0f;
        // Facing straight up or down leaves almost no horizontal forward, so the heading falls
        // back to world forward.
        flat = flat.LengthSquared() > 1e-3f ? flat.Normalized() : Vector3.Forward;
        // Flat (0,0,-1) gives atan2(0,1) = 0, so a zero yaw keeps the block's local -Z pointing
        // along the player's flat heading.
        var heading = (float)Mathf.Atan2(-flat.X, -flat.Z);
        // Yaw about world up, then the slope, then the sideways tilt
        // (yaw * pitch * roll), so the ramp leans INTO the heading.
        var basis = new Basis(Vector3.Up, heading)
            * new Basis(Vector3.Right, Mathf.DegToRad(degrees))
            * new Basis(Vector3.Back, Mathf.DegToRad(Across()));
        // The block's OWN up axis.
        var slopeNormal = basis * Vector3.Up;

        var candidate = body.GlobalPosition + Vector3.Up * Lift;
        // Put the block's top at the lifted start, its near end 8 m behind it and
        // the rest of its run in front, so she stands already on it.
        var pos = candidate + basis * new Vector3(0f, -Thick * 0.5f, -Length * 0.5f + 8f);

        // With the default 120 m length, the centre sits at local Z -52 and 0.3 m below the start,
        // so the top spans 8 m behind to 112 m ahead of it.
        var xform = new Transform3D(basis, pos);
        var size = new Vector3(Width, Thick, Length);

        // A plain static solid box in the world layer.
        var pad = new StaticBody3D { Name = "ClimbPad", CollisionLayer = 1, CollisionMask = 0 };
        // The pad goes under the current scene, not the body, so it stays put while the player
        // moves. Only its children carry the ramp transform.
        body.GetTree().CurrentScene.AddChild(pad);
        pad.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Transform = xform });
        pad.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = size }, Transform = xform });

        // Optional prop on the run for the feet to cross; see PlaceObstacle.
        PlaceObstacle(pad, basis, candidate);

        // The player takes the pad's basis so they stand square to the slope, 0.05 m off the top.
        // Velocities are zeroed so motion from before the move is not carried onto the ramp.
        body.GlobalTransform = new Transform3D(basis, candidate + slopeNormal * 0.05f);
        body.LinearVelocity = Vector3.Zero;
        body.AngularVelocity = Vector3.Zero;
        GD.Print($"[climbpad] {degrees:0.#} deg up, {Across():0.#} deg across, surface {Surface?.Kind}, start height {candidate.Y:0.00}");
    }

    /// <summary>Parse and place the --climbpad-obstacle= prop:
    /// KIND[,SCALE[,YAW_DEG[,OFFSET_X[,DIST]]]]. KIND: log | stump | stone | boulder;
    /// OFFSET_X shifts the prop sideways to the run (local +X = right of the climber);
    /// DIST is how far ahead of the start, along the run, the prop stands.</summary>
    private static void PlaceObstacle(Node parent, Basis padBasis, Vector3 start)
    {
        var arg = Args.FirstOrDefault(a => a.StartsWith("--climbpad-obstacle=", StringComparison.Ordinal));
        if (arg == null) return;
        var parts = arg["--climbpad-obstacle=".Length..].Split(',');

        string kind = parts[0].Trim().ToLowerInvariant();
        float scale = parts.Length > 1 && float.TryParse(parts[1],
            NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : 1f;
        float yaw = parts.Length > 2 && float.TryParse(parts[2],
            NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ? y : 0f;
        float offsetX = parts.Length > 3 && float.TryParse(parts[3],
            NumberStyles.Float, CultureInfo.InvariantCulture, out float ox) ? ox : 0f;
        // DIST defaults to 7 m ahead of the start.
        float dist = parts.Length > 4 && float.TryParse(parts[4],
            NumberStyles.Float, CultureInfo.InvariantCulture, out float d) ? d : 7f;

        // Start is on the pad's top, so the prop sits on the run, offset right by offsetX and dist
        // ahead.
        var pos = start + padBasis * new Vector3(offsetX, 0f, -dist);
        // The prop's yaw turns about the pad's own up axis, not world up.
        var orient = padBasis * new Basis(Vector3.Up, Mathf.DegToRad(yaw));

        // An unknown kind places nothing and logs nothing.
        switch (kind)
        {
            case "log":
            {
                // The authored log size, scaled.
                var (radius, length, rise) = BushColliders.LogObstacleSpec(scale);
                var logBody = new StaticBody3D { Name = "ClimbPadLog", CollisionLayer =
                        1u << 22, CollisionMask = 0,
                    Transform = new Transform3D(orient, pos + padBasis.Y * rise) };
                // Roll 90 deg about the run so the capsule lies across it.
                logBody.AddChild(new CollisionShape3D { Shape = new CapsuleShape3D
                    { Radius = radius, Height = length }, Rotation = new Vector3(0f, 0f, Mathf.Pi * 0.5f) });
                parent.AddChild(logBody);
                GD.Print($"[climbpad] obstacle log scale={scale:0.00} top={rise + radius:0.00} m yaw={yaw:0.#} deg offsetX={offsetX:0.00} dist={dist:0.0}");
                break;
            }
            case "stump":
            {
                // The same chopped hull the foliage stump collider uses.
                var stumpBody = new StaticBody3D { Name = "ClimbPadStump", CollisionLayer =
                        1u << 22, CollisionMask = 0,
                    Transform = new Transform3D(orient, pos) };
                stumpBody.AddChild(new CollisionShape3D { Shape = new ConvexPolygonShape3D
                    { Points = BushColliders.BuildStumpHullPoints(scale) } });
                parent.AddChild(stumpBody);
                GD.Print($"[climbpad] obstacle stump scale={scale:0.00} top={0.33f * scale:0.00} m offsetX={offsetX:0.00} dist={dist:0.0}");
                break;
            }
            case "stone":
            case "boulder":
            {
                // A sphere: stone radius 0.5 * scale, boulder 0.8 * scale raised by
                // 0.3 * scale; both sunk 0.1 m into the run.
                float r = (kind == "boulder" ? 0.8f : 0.5f) * scale;
                // At scale 1 a boulder has r 0.8, its centre 0.2 m up and its top at 1.0 m. A
                // stone has r 0.5, its centre -0.1 and its top at 0.4.
                float centreY = (kind == "boulder" ? 0.3f * scale : 0f) - 0.1f;
                var rockBody = new StaticBody3D { Name = kind == "boulder" ? "ClimbPadBoulder" : "ClimbPadStone",
                    CollisionLayer = 1u | (1u << 9), CollisionMask = 0,
                    Transform = new Transform3D(orient, pos + padBasis.Y * centreY) };
                rockBody.AddChild(new CollisionShape3D { Shape = new SphereShape3D { Radius = r } });
                parent.AddChild(rockBody);
                GD.Print($"[climbpad] obstacle {kind} scale={scale:0.00} r={r:0.00} top={centreY + r:0.00} m offsetX={offsetX:0.00} dist={dist:0.0}");
                break;
            }
        }
    }
}
