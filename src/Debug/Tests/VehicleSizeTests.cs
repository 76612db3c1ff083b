using System;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Checks that each vehicle's 3D model is the right size, since a model that is too
/// large or small for its gameplay class reads as a mistake even when the handling is
/// dialled in. A scene that fails to load, or a size that is wildly off, fails the test.
/// </summary>
public static class VehicleSizeTests
{
    public static void Register(Suite suite)
    {
        suite.Test("mule 4 dimensions match compact utility 4x4",
            Mule4DimensionsMatch);
        suite.Test("oxe 14 dimensions match 6x6 military flatbed",
            Oxe14DimensionsMatch);
        suite.Test("galt 16 dimensions match an armoured patrol 4x4",
            Galt16DimensionsMatch);
        suite.Test("bjorn 24 dimensions match a protected troop carrier 4x4",
            Bjorn24DimensionsMatch);
        suite.Test("galt 16 and bjorn 24 bonnets span the nose, not just the grille",
            ArmouredBonnetsSpanTheNose);
        suite.Test("wren 6 height matches light utility helicopter",
            Wren6DimensionsMatch);
        suite.Test("hok 16 length and height match medium lift helicopter",
            Hok16DimensionsMatch);
        suite.Test("falk 39 dimensions and rig match a Gripen-class canard-delta jet",
            Falk39DimensionsAndRigMatch);
        suite.Test("falk 39 rudder and elevons turn about their swept hinge lines",
            Falk39HingesMatchModel);
        suite.Test("falk 39 carries PBR textures, no wing roundels, and swept wing collision hulls",
            Falk39TexturedAndShapedHulls);
    }

    private static void Mule4DimensionsMatch()
    {
        // The size is the model's local box: X is width, Y is height and Z is length, with +Z
        // towards the nose.
        var size = MeasureModelSize("mule4");

        Assert.InRange((float)size.X, 1.8f, 2.3f, "mule4 width");
        // A Wrangler is 1.85 m; the roof whip antenna adds about a metre.
        Assert.InRange((float)size.Y, 1.8f, 3.0f, "mule4 height (a Wrangler is 1.85 m; the roof whip antenna adds about a metre)");
        Assert.InRange((float)size.Z, 4.0f, 5.1f, "mule4 length (winch bumper to tailgate spare)");
    }

    private static void Oxe14DimensionsMatch()
    {
        var size = MeasureModelSize("oxe14");

        // A 6x6 utility with a suspended flatbed and a canvas top rather than a van body:
        // wider, taller and longer than a 4x4, but not an articulated lorry.
        Assert.InRange((float)size.X, 2.6f, 3.3f, "oxe14 width");
        Assert.InRange((float)size.Y, 3.0f, 4.2f, "oxe14 height");
        Assert.InRange((float)size.Z, 7.0f, 10.5f, "oxe14 length");
    }

    /// <summary>
    /// The Galt is a 4x4 with a mirror on each wing and six whip antennas past the roof,
    /// with the body around five metres over the bumpers.
    /// </summary>
    private static void Galt16DimensionsMatch()
    {
        var size = MeasureModelSize("galt16");

        Assert.InRange((float)size.X, 2.05f, 2.6f, "galt16 width (the mirrors on their arms add about 0.3 m)");
        Assert.InRange((float)size.Y, 2.05f, 3.6f,
            "galt16 height (roof 2.15 m; the whip antennas reach about 3.45 m)");
        Assert.InRange((float)size.Z, 5.0f, 5.7f,
            "galt16 length (winch and brush guard to the spare on the rear door)");
    }

    /// <summary>
    /// The Bjorn is the convoy's lead car: a heavy 4x4 for an armed four, with a bullbar
    /// over the square nose and six whip antennas past the roof.
    /// </summary>
    private static void Bjorn24DimensionsMatch()
    {
        var size = MeasureModelSize("bjorn24");

        Assert.InRange((float)size.X, 2.5f, 3.1f,
            "bjorn24 width (2.50 m over the fenders; the mirrors on their arms add about 0.5 m)");
        Assert.InRange((float)size.Y, 2.5f, 3.7f,
            "bjorn24 height (roof 2.55 m; the whip antennas reach about 3.6 m)");
        Assert.InRange((float)size.Z, 5.8f, 6.4f, "bjorn24 length (bumper eyes to the rear ladder)");
    }

    /// <summary>
    /// The squared-off square faces were built down to the lower edge of the windscreen,
    /// which leaves a near-cubic glass box on top. An armoured bonnet covers that fixed base
    /// right up to the blank windows, so it must span the nose, not just the grille.
    /// </summary>
    private static void ArmouredBonnetsSpanTheNose()
    {
        foreach (var classId in new[] { "galt16", "bjorn24" })
        {
            var hull = Measure(classId, "Body");
            var bonnet = Measure(classId, "Hood");

            // The bonnet must be at least 70% as wide as the body it sits on. A 2.50 m body needs
            // a bonnet of 1.75 m or more.
            Assert.True(bonnet.Size.X >= hull.Size.X * 0.7f,
                $"{classId}: bonnet {bonnet.Size.X:0.00} m wide over a {hull.Size.X:0.00} m body");
        }
    }

    private static void Wren6DimensionsMatch()
    {
        var size = MeasureModelSize("wren6");

        // A light turbine utility helicopter runs two to three metres from skid to roof.
        Assert.InRange((float)size.Y, 2.4f, 3.2f, "wren6 fuselage height");
    }

    private static void Hok16DimensionsMatch()
    {
        var size = MeasureModelSize("hok16");
        // Taking the larger horizontal side lets the check pass whichever of X or Z the model's
        // long side lies along.
        var horizontalSide = MathF.Max((float)size.X, (float)size.Z);

        Assert.InRange(horizontalSide, 18.5f, 21.0f, "hok16 longest horizontal side");
        Assert.InRange((float)size.Y, 4.4f, 5.6f, "hok16 height");
    }

    /// <summary>
    /// A Saab 39 Gripen is a canard-delta single-seater: 15.2 m long, 8.4 m across and
    /// 4.5 m to the tail fin. Each part of the rig its control surfaces are driven by is
    /// checked by name.
    /// </summary>
    private static void Falk39DimensionsAndRigMatch()
    {
        var size = MeasureModelSize("falk39");
        Assert.InRange((float)size.X, 8.2f, 9.6f, "falk39 wingspan");
        Assert.InRange((float)size.Y, 4.1f, 5.1f, "falk39 height on gear");
        Assert.InRange((float)size.Z, 14.5f, 16.5f, "falk39 fuselage length");

        var spec = VehicleSpec.Get("falk39");
        Assert.Equal("jet", spec.Kind, "falk39 kind");
        Assert.Equal(12, spec.SiteIndex, "falk39 fixed site_index");

        var scene = GD.Load<PackedScene>(spec.Model);
        Assert.True(scene != null, "falk39 glb loads");
        // The null-forgiving operator relies on the assertion above stopping the test when the
        // scene fails to load.
        var root = scene!.Instantiate<Node3D>();
        try
        {
            // The animation driver and the HUD read the glass and the efflux marks straight
            // off the mesh; a missing one is a pilot flying blind, not a cosmetic loss.
            foreach (var part in new[] {
                "Seat_Pilot", "Canopy", "Glass", "Afterburner",
                "Canard_L", "Canard_R", "Elevon_L", "Elevon_R", "Rudder",
                "Airbrake_L", "Airbrake_R",
                "Gear_Nose", "Wheel_Nose", "Gear_Left", "Wheel_Left", "Gear_Right", "Wheel_Right",
                "Wingtip_L", "Wingtip_R" })
            {
                // The search is recursive and ignores ownership, so a rig node nested anywhere
                // under the root counts.
                Assert.True(root.FindChild(part, true, false) is Node3D, $"falk39 missing required rig node '{part}'");
            }
        }
        finally
        {
            // The instance is never added to the tree, so it must be freed here or each run leaks
            // the whole model.
            root.Free();
        }
    }

    /// <summary>
    /// Each deflecting surface must rest unrotated with its hinge line running to a corner
    /// of its mesh, so turning it about that line in Zalteno.Core.Vehicles.Jet needs no
    /// per-mesh offset: the surface moves as one rigid part and its leading edge never comes
    /// off the wing. The line must match within a fraction of a degree.
    ///
    /// Hinges are in body axes (+X right, +Y up, +Z nose). Zalteno.Core.Vehicles.Jet keeps
    /// its own copy of each line, so a copy left to drift would silently stop matching the model.
    /// </summary>
    private static void Falk39HingesMatchModel()
    {
        var scene = GD.Load<PackedScene>(VehicleSpec.Get("falk39").Model);
        Assert.True(scene != null, "falk39 glb loads");
        var root = scene!.Instantiate<Node3D>();
        try
        {
            // Rudder leading edge is swept 35 deg aft of vertical; Y*10-Z peaks along it.
            CheckHinge(root, "Rudder", Jet.RudderHinge, v => (float)(v.Y * 10 - v.Z));
            // Elevon edges run 45 deg inboard as they trail aft, reversed on the left wing.
            CheckHinge(root, "Elevon_L", -Jet.ElevonHingeL, v => (float)(-v.X * 10 - v.Z));
            CheckHinge(root, "Elevon_R", Jet.ElevonHingeR, v => (float)(v.X * 10 - v.Z));

            // Positive deflection about each hinge moves the trailing edge the way the
            // controls expect.
            Assert.True((new Basis(Jet.RudderHinge, 0.3f) * new Vector3(0, -0.5f, 1)).X > 0.1f,
                $"positive rudder moves the trailing edge right (x {(new Basis(Jet.RudderHinge, 0.3f) * new Vector3(0, -0.5f, 1)).X:F3})");
            // Vector3.Back is +Z, the nose direction in these body axes. Turning it 0.3 rad can
            // move it at most about 0.3 in Y, so it must move down by more than 0.1.
            Assert.True((new Basis(Jet.ElevonHingeL, 0.3f) * Vector3.Back).Y < -0.1f,
                "positive left elevon drops the trailing edge");
            Assert.True((new Basis(Jet.ElevonHingeR, 0.3f) * Vector3.Back).Y < -0.1f,
                "positive right elevon drops the trailing edge");
        }
        finally
        {
            root.Free();
        }
    }

    /// <summary>
    /// The modernised glTF must carry PBR textures, no animal or national roundels, and
    /// delta-wing collision hulls that match the painted swept wings.
    /// </summary>
    private static void Falk39TexturedAndShapedHulls()
    {
        var scene = GD.Load<PackedScene>(VehicleSpec.Get("falk39").Model);
        Assert.True(scene != null, "falk39 glb loads");
        var root = scene!.Instantiate<Node3D>();
        try
        {
            var airframe = root.FindChild("Airframe", true, false) as MeshInstance3D;
            Assert.True(airframe?.Mesh != null, "falk39 has Airframe mesh");

            bool hasPbrTextures = false;
            bool hasBlueRoundels = false;
            for (int i = 0; i < airframe.Mesh.GetSurfaceCount(); i++)
            {
                if (airframe.Mesh.SurfaceGetMaterial(i) is not StandardMaterial3D m)
                    continue;
                // Only a material named FK_Airframe that has both an albedo and a normal texture
                // counts as textured.
                if (m.ResourceName == "FK_Airframe" && m.AlbedoTexture != null && m.NormalTexture != null)
                    hasPbrTextures = true;
                // Any surface using FK_Blue fails the model, whatever its textures.
                if (m.ResourceName == "FK_Blue")
                    hasBlueRoundels = true;
            }

            Assert.True(hasPbrTextures, "falk39 FK_Airframe material has packed albedo and normal textures");
            Assert.True(!hasBlueRoundels, "falk39 has no Swedish roundel blue material");

            // Every vertex past 3.5 m outboard must lie beyond Z=2.5 m, and each wing hull
            // must reach that far out.
            foreach (var name in new[] { "Hull_WingL", "Hull_WingR" })
            {
                var mi = root.FindChild(name, true, false) as MeshInstance3D;
                Assert.True(mi?.Mesh != null, $"falk39 has {name}");
                // GetFaces lists three vertices per triangle, so a shared vertex is checked and
                // counted once for each face it belongs to.
                var vertices = mi.Mesh.GetFaces();
                Assert.True(vertices.Length > 0, $"falk39 {name} has geometry");
                int outer = 0;
                foreach (var v in vertices)
                {
                    // Taking |X| lets one rule serve both wings. A vertex exactly 3.5 m out is
                    // exempt.
                    if (MathF.Abs((float)v.X) <= 3.5f)
                        continue;
                    outer++;
                    Assert.True(v.Z > 2.5f, $"falk39 {name} outboard vertex ({v.X:F2}, {v.Z:F2}) should sweep aft of Z=2.5m");
                }
                // A hull that stops inside 3.5 m would pass the loop above with nothing checked.
                // This catches that case.
                Assert.True(outer > 0, $"falk39 {name} reaches the outer wingtip");
            }

            Assert.True(root.FindChild("Hull_CanardL", true, false) is MeshInstance3D, "falk39 has Hull_CanardL");
            Assert.True(root.FindChild("Hull_CanardR", true, false) is MeshInstance3D, "falk39 has Hull_CanardR");

            // HUD alignment: the WAD faces the pilot, and the combiner is tilted aft with its
            // centre at eye height.
            var seat = root.FindChild("Seat_Pilot", true, false) as Node3D;
            var cockpit = root.FindChild("Cockpit", true, false) as MeshInstance3D;
            Assert.True(seat != null && cockpit?.Mesh != null, "falk39 has Seat_Pilot and Cockpit mesh");

            bool faceOnFront = false;
            // This stays at MaxValue unless a forward-facing screen is found, so the range check
            // below fails too. If several screen surfaces face forward, the last one sets it.
            float screenCentreDist = float.MaxValue;
            for (int si = 0; si < cockpit.Mesh.GetSurfaceCount(); si++)
            {
                if (cockpit.Mesh.SurfaceGetMaterial(si)?.ResourceName != "FK_Screen")
                    continue;
                var arrays = cockpit.Mesh.SurfaceGetArrays(si);
                var verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                var normals = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
                Vector3 centroid = Vector3.Zero;
                foreach (var v in verts)
                    centroid += v;
                // The floor of one keeps an empty surface from dividing by zero and leaves its
                // centroid at the origin.
                centroid /= Math.Max(verts.Length, 1);
                Vector3 normalSum = Vector3.Zero;
                foreach (var n in normals)
                    normalSum += n;
                // The summed normals must point within 60 deg of +Z, since cos 60 deg is 0.5.
                if (normalSum.Normalized().Z > 0.5f)
                {
                    faceOnFront = true;
                    screenCentreDist = (float)centroid.DistanceTo(seat.Position);
                }
            }

            Assert.True(faceOnFront, "falk39 FK_Screen WAD faces toward the pilot (+Z)");
            Assert.InRange(screenCentreDist, 0.35f, 0.75f, $"falk39 Seat_Pilot to WAD distance ({screenCentreDist:F2}m)");

            bool hasCombiner = false;
            // These bounds carry over between FK_HudGlass surfaces, so a later surface splits at
            // the midpoint of all the glass seen so far.
            float glassMinY = float.MaxValue;
            float glassMaxY = float.MinValue;
            float combinerTopZ = 0f;
            float combinerBottomZ = 0f;
            int topCount = 0;
            int bottomCount = 0;
            for (int gi = 0; gi < cockpit.Mesh.GetSurfaceCount(); gi++)
            {
                if (cockpit.Mesh.SurfaceGetMaterial(gi)?.ResourceName != "FK_HudGlass")
                    continue;
                hasCombiner = true;
                var verts = cockpit.Mesh.SurfaceGetArrays(gi)[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                foreach (var v in verts)
                {
                    glassMinY = MathF.Min(glassMinY, (float)v.Y);
                    glassMaxY = MathF.Max(glassMaxY, (float)v.Y);
                }
                float midY = 0.5f * (glassMinY + glassMaxY);
                foreach (var v in verts)
                {
                    // Vertices within 2 cm of the midpoint count for neither edge. For glass
                    // spanning Y 1.00 to 1.20, top means above 1.12 and bottom means below 1.08.
                    if (v.Y > midY + 0.02f)
                    {
                        combinerTopZ += (float)v.Z;
                        topCount++;
                    }
                    else if (v.Y < midY - 0.02f)
                    {
                        combinerBottomZ += (float)v.Z;
                        bottomCount++;
                    }
                }
            }
            Assert.True(hasCombiner, "falk39 Cockpit carries FK_HudGlass combiner");
            Assert.True(topCount > 0 && bottomCount > 0, "falk39 FK_HudGlass has top and bottom vertices");
            float topZ = combinerTopZ / topCount;
            float botZ = combinerBottomZ / bottomCount;
            // The top edge must lie more than 8 cm further along +Z than the bottom edge.
            Assert.True(topZ > botZ + 0.08f, $"falk39 HUD combiner top must tilt aft toward pilot (Godot +Z: top {topZ:F3} vs bot {botZ:F3})");

            float combinerCentreY = 0.5f * (glassMinY + glassMaxY);
            // For a seat at Y 0.50 and a profile offset of 0.10, the eye is at 1.32. The combiner
            // centre must then lie between 1.27 and 1.36.
            float eyeY = (float)seat.Position.Y + 0.72f + (float)JetProfile.Falk39.CockpitEyeOffset.Y;
            Assert.InRange(eyeY - combinerCentreY, -0.04f, 0.05f,
                $"falk39 cockpit eye height ({eyeY:F2}m) aligns with HUD combiner centre ({combinerCentreY:F2}m)");
        }
        finally
        {
            root.Free();
        }
    }

    /// <summary>Finds the corner of this part's mesh with the largest <paramref name="score"/>
    /// and checks that the direction to it lies along <paramref name="hinge"/>.</summary>
    private static void CheckHinge(Node3D root, string part, Vector3 hinge, Func<Vector3, float> score)
    {
        var mesh = root.FindChild(part, true, false) as MeshInstance3D;
        Assert.True(mesh != null, $"falk39 {part} has a mesh");
        // Comparing against the identity rules out scale as well as rotation. Either would stop
        // mesh-local vertices from lying in body axes.
        Assert.True(mesh!.Basis.IsEqualApprox(Basis.Identity),
            $"falk39 {part} rests unrotated, so its hinge is in body axes");

        var edge = Vector3.Zero;
        float best = float.MinValue;
        // Faces are in the mesh's own space, so each vertex is a direction from the node origin,
        // which the hinge line must pass through.
        foreach (var face in mesh.Mesh.GetFaces())
        {
            float faceScore = score(face);
            // A strict comparison keeps the first of several corners with the same score.
            if (faceScore > best)
            {
                best = faceScore;
                edge = face;
            }
        }

        float off = Mathf.RadToDeg((float)edge.Normalized().AngleTo(hinge));
        Assert.True(off < 1f, $"falk39 {part} hinge is off its leading edge by {off:F2} deg (corner {edge})");
    }

    /// <summary>
    /// Loads the vehicle's model scene and measures the bounding box spanned by its mesh
    /// instances, in the model's own (unrotated) local space.
    ///
    /// The node is added to the running self-test scene while measuring when one is
    /// available; otherwise each <see cref="MeshInstance3D"/>'s transform is composed up to
    /// the model root by hand, so transforms baked into the glTF are counted either way.
    ///
    /// The vehicle's spec is checked for presence first: deleting one should fail loudly
    /// as a broken vehicle rather than as a bare file-not-found.
    /// </summary>
    private static Vector3 MeasureModelSize(string vehicleId)
    {
        return Measure(vehicleId, null).Size;
    }

    /// <summary>
    /// The same measurement over one named part of the model, for checking that a piece's
    /// extent matches its hull rather than only that the whole model is about the right size.
    /// </summary>
    private static Aabb Measure(string vehicleId, string? part)
    {
        Assert.True(VehicleSpec.Has(vehicleId), $"vehicle spec '{vehicleId}' is missing");
        var spec = VehicleSpec.Get(vehicleId);

        var scene = GD.Load<PackedScene>(spec.Model);
        Assert.True(scene != null, $"failed to load model scene '{spec.Model}'");

        var root = scene!.Instantiate<Node3D>();
        Assert.True(root != null, $"failed to instantiate model scene '{spec.Model}'");

        try
        {
            var host = SelfTest.Host;
            // Once in the tree, GlobalTransform is valid and the host's own transform is cancelled
            // below. Without a host, the hand-composed path is used instead.
            if (host != null)
                host.AddChild(root!);

            bool any = false;
            var bounds = default(Aabb);

            void Collect(Node node)
            {
                if (node is MeshInstance3D meshInstance)
                {
                    var mesh = meshInstance.Mesh;
                    if (mesh != null)
                    {
                        // Measure relative to the model root, not in world space.
                        var world = (meshInstance.IsInsideTree() && root!.IsInsideTree())
                            ? root!.GlobalTransform.AffineInverse() * meshInstance.GlobalTransform
                            : GetRelativeTransform(meshInstance, root!);
                        // Transforming a box gives the axis-aligned box around the result, so a
                        // rotated part measures larger than its mesh.
                        var aabb = world * mesh.GetAabb();
                        // default(Aabb) is a zero box at the origin. Merging into it would stretch
                        // every measurement to include the origin, so the first box replaces it.
                        bounds = any ? bounds.Merge(aabb) : aabb;
                        any = true;
                    }
                }

                // Internal children are skipped.
                foreach (var child in node.GetChildren(false))
                {
                    if (child != null)
                        Collect(child);
                }
            }

            // A part is measured with all its descendants, still in the root's space.
            var subject = part == null ? (Node)root! : root!.FindChild(part, true, false);
            bool found = subject != null;
            Assert.True(found, $"vehicle '{vehicleId}' model has no part '{part}'");
            Collect(subject!);

            bool foundMesh = any;
            Assert.True(foundMesh, $"vehicle '{vehicleId}' {part ?? "model"} has no MeshInstance3D nodes");

            GD.Print($"[vehiclesize] {vehicleId}{(part == null ? "" : "/" + part)}: width={bounds.Size.X:0.00}m, height={bounds.Size.Y:0.00}m, length={bounds.Size.Z:0.00}m");
            return bounds;
        }
        finally
        {
            // Always detach and free the measured model, even when an assertion throws.
            var parent = root?.GetParent();
            if (parent != null && root != null)
                parent.RemoveChild(root);
            root?.Free();
        }
    }

    /// <summary>
    /// Composes the local transform that maps `node` into `root`'s coordinate space by
    /// walking up the parent chain applying each intermediate node's local transform.
    /// </summary>
    private static Transform3D GetRelativeTransform(Node3D node, Node3D root)
    {
        var relative = Transform3D.Identity;
        Node? current = node;
        // The walk stops before applying the root's own transform. It also stops at the first
        // ancestor that is not a Node3D.
        while (current is Node3D node3d && current != root)
        {
            // Each parent's transform goes on the left: node first, then its parent, then the
            // parent's parent.
            relative = node3d.Transform * relative;
            current = current.GetParent();
        }
        return relative;
    }
}
