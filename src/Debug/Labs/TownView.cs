/*
 * Moves the player to the settlement of the chosen kind nearest the world origin and points a
 * camera from a fixed position at a fixed target. With House null it frames the whole settlement
 * from a raised diagonal. Otherwise FrameHouse picks the matching building nearest the settlement
 * centre and sets up the shot for its mode. _Ready or FrameHouse fills _from, _to and _eye, and
 * _Process reapplies them every frame. The "voxel" mode also records a volume, which _Process has
 * BakeVoxel bake once, using command-line user args.
 */
using System.Globalization;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.Debug.Labs;

/// <summary>
/// Takes the player to a settlement's centre and frames it with a camera, for
/// judging whether the towns read as towns. Dev only.
/// </summary>
public sealed partial class TownView : Node {
    public required PlayerController Player { get; init; }

    public SettlementKind Kind { get; init; } = SettlementKind.Capital;

    /// <summary>
    /// A building to frame, as "type" or "type:mode". Empty frames the whole settlement.
    /// The mode picks the shot: "in" from the doorway, "roof" looking down, "stand" inside
    /// with the player there, "voxel" framed for a baked GI volume.
    /// </summary>
    public string House { get; init; }

    /// <summary>
    /// Id of the building last framed with a camera, or -1 until one is; it is never reset.
    /// </summary>
    public static int FramedHouse { get; private set; } = -1;

    /// <summary>
    /// Stays null when nothing should be shown, and then _Process does nothing.
    /// </summary>
    private Camera3D _eye;
    private Vector3 _from;
    private Vector3 _to;
    private VoxelGI _voxel;
    private Vector3 _voxelCentre;
    private Vector3 _voxelSize;
    /// <summary>
    /// Seconds counted by _Process since the camera existed; the bake and toggle timings use it.
    /// </summary>
    private double _age;
    private bool _baked;
    /// <summary>
    /// Zero or less means no toggle.
    /// </summary>
    private double _voxelToggleAt;

    public override void _Ready() {
        WorldRuntime world = WorldRuntime.Current;
        if (world == null) { QueueFree(); return; }

        Settlement town = null;
        float best = float.MaxValue;
        foreach (Settlement s in world.Field.Civil.Settlements) {
            // Squared XZ distance from the origin, so no square root is needed; on ties the first
            // settlement wins.
            float d = s.X * s.X + s.Z * s.Z;
            if (s.Kind == Kind && d < best) { best = d; town = s; }
        }
        if (town == null) { GD.PrintErr($"TOWNVIEW no {Kind}"); QueueFree(); return; }

        float ground = world.HeightAt(town.X, town.Z);
        Player.GlobalPosition = new Vector3(town.X + 6f, ground + 2f, town.Z + 6f);
        Player.Velocity = Vector3.Zero;

        // A null House falls through to the whole-settlement shot.
        if (House != null) { FrameHouse(world, town); return; }

        bool homestead = Kind == SettlementKind.Homestead;
        // For a non-homestead the camera sits 110 out on both axes and 60 up, looking at the
        // centre 8 above ground.
        float reach = homestead ? 22f : 110f;
        _from = new Vector3(town.X + reach, ground + (homestead ? 12f : 60f), town.Z + reach);
        _to = new Vector3(town.X, ground + (homestead ? 1f : 8f), town.Z);

        _eye = new Camera3D { Far = 32000f, Fov = 70f };
        AddChild(_eye);
        GD.Print($"TOWNVIEW {town} with {world.Field.Civil.BuildingsOf(town).Count} buildings");
    }

    private void FrameHouse(WorldRuntime world, Settlement town) {
        // For "type:roof" the type is "type" and the mode is "roof"; without a colon the mode is
        // "", and anything after a second colon is ignored.
        string[] parts = House.Split(':');
        string type = parts[0];
        string mode = parts.Length > 1 ? parts[1] : "";
        SettlementBuilding found = null;
        float best = float.MaxValue;
        foreach (SettlementBuilding b in world.Field.Civil.BuildingsOf(town)) {
            float d = (b.X - town.X) * (b.X - town.X) + (b.Z - town.Z) * (b.Z - town.Z);
            if (b.Type == type && d < best) { best = d; found = b; }
        }
        if (found == null) { GD.PrintErr($"TOWNVIEW no {type} in {town}"); QueueFree(); return; }

        var forward = new Vector3(found.ForwardX, 0, found.ForwardZ);
        // Forward turned a quarter turn in the ground plane, so it runs across the building.
        var side = new Vector3(found.ForwardZ, 0, -found.ForwardX);
        float back = found.Reach * 1.9f;
        var eye = new Vector3(found.X, found.FloorY + 3f, found.Z);
        // With Reach 10 the plain shot sits 19 out along forward, 13.3 to the side and 1 higher.
        _from = eye + forward * back + side * back * 0.7f + Vector3.Up;
        _to = eye;
        if (mode == "in" || mode == "voxel") {
            // Across the building's width, at floor height.
            _from = new Vector3(found.X - side.X * found.Reach * 0.3f, found.FloorY + 1.6f,
                found.Z - side.Z * found.Reach * 0.3f);
            _to = new Vector3(found.X + side.X * found.Reach, found.FloorY + 1.4f,
                found.Z + side.Z * found.Reach);
        } else if (mode == "roof") {
            _from = eye + forward * found.Reach * 2.4f + Vector3.Up * 12f;
            _to = eye + Vector3.Up * 4f;
        }

        // Park the player a little out from the door, or at the camera for the plain shot.
        Vector3 far = mode.Length > 0 ? eye + forward * (found.Reach + 5f) : _from;
        // The player stands 1 above the terrain at that spot, whatever the floor height.
        Player.GlobalPosition = new Vector3(far.X, world.HeightAt(far.X, far.Z) + 1f, far.Z);
        // Returns before a camera exists, so _eye stays null and FramedHouse keeps its old value.
        if (mode == "stand") {
            Vector3 spot = eye + side * found.Reach * 0.75f;
            Player.GlobalPosition = new Vector3(spot.X, found.FloorY + 0.2f, spot.Z);
            GD.Print($"TOWNVIEW {found.Type} #{found.Id} in {town}, standing inside at {spot}");
            return;
        }

        if (mode == "voxel") {
            _voxelCentre = new Vector3(found.X, found.FloorY + 3.5f, found.Z);
            // With Reach 10 the volume is 24 by 8 by 24, centred 3.5 above the floor.
            _voxelSize = new Vector3(found.Reach * 2f + 4f, 8f, found.Reach * 2f + 4f);
        }

        _eye = new Camera3D { Far = 32000f, Fov = 60f };
        AddChild(_eye);
        FramedHouse = found.Id;
        GD.Print($"TOWNVIEW {found.Type} #{found.Id} in {town}, view '{mode}'");
    }

    public override void _Process(double delta) {
        if (_eye == null) return;
        _eye.LookAtFromPosition(_from, _to, Vector3.Up);
        _eye.MakeCurrent();

        _age += delta;
        // Fires once, and only after BakeVoxel has created the volume.
        if (_voxel != null && _voxelToggleAt > 0 && _age > _voxelToggleAt) {
            _voxelToggleAt = 0;
            _voxel.Visible = !_voxel.Visible;
            GD.Print($"VOXELGI visible {_voxel.Visible}");
        }

        // _voxelSize is non-zero only in voxel mode, and _baked limits the bake to one, 5 seconds
        // after the camera appeared.
        if (_voxelSize != Vector3.Zero && !_baked && _age > 5.0) {
            _baked = true;
            BakeVoxel();
        }
    }

    private void BakeVoxel() {
        VoxelGI.SubdivEnum subdiv = VoxelGI.SubdivEnum.Subdiv128;
        bool sdfgiOff = false;
        foreach (string arg in OS.GetCmdlineUserArgs()) {
            if (arg.StartsWith("--voxel-subdiv=")) {
                // Unparseable values keep the current level, and numbers other than 64, 256 or 512
                // give 128; a later arg overrides an earlier one.
                if (int.TryParse(arg["--voxel-subdiv=".Length..], out int div)) {
                    subdiv = div switch {
                        64 => VoxelGI.SubdivEnum.Subdiv64,
                        256 => VoxelGI.SubdivEnum.Subdiv256,
                        512 => VoxelGI.SubdivEnum.Subdiv512,
                        _ => VoxelGI.SubdivEnum.Subdiv128,
                    };
                }
            }
            if (arg == "--voxel-sdfgi=off") sdfgiOff = true;
            if (arg.StartsWith("--voxel-toggle=")) {
                if (double.TryParse(arg["--voxel-toggle=".Length..],
                    CultureInfo.InvariantCulture, out double toggleAt)) {
                    _voxelToggleAt = toggleAt;
                }
            }
        }

        _voxel = new VoxelGI {
            Size = _voxelSize,
            Subdiv = subdiv,
            Position = _voxelCentre,
        };
        // The volume joins the parent, so its Position is read in the parent's space.
        GetParent().AddChild(_voxel);
        for (int pass = 1; pass <= 2; pass++) {
            ulong t0 = Time.GetTicksUsec();
            Node scope = GetTree().Root;
            // Narrows the bake to the first node named SettlementStructures found anywhere under
            // the root; if none exists it bakes from the root.
            if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--voxel-from=towns") >= 0) {
                Node structures = GetTree().Root.FindChild("SettlementStructures", true, false);
                if (structures != null) scope = structures;
            }
            _voxel.Bake(scope);
            GD.Print($"VOXELGI bake #{pass}: {(Time.GetTicksUsec() - t0) / 1000.0:F0} ms, "
                + $"subdiv {subdiv}, size {_voxelSize}, data {(_voxel.Data == null ? "none" : "ok")}");
        }
        // Only takes effect if the viewport's world has an environment; otherwise nothing is
        // printed.
        if (sdfgiOff) {
            var env = GetViewport().World3D?.Environment;
            if (env != null) {
                env.SdfgiEnabled = false;
                GD.Print("VOXELGI SDFGI off");
            }
        }
    }
}
