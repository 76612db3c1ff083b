using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug;

public partial class CaptureHarness : Node
{
    /// Walks the series shot list: seconds after the take begins, ascending,
    /// and destructive. Each time the clock passes the next instant one frame
    /// is saved under a name carrying that instant, `_<at>` before the
    /// extension, so `_shotPath` becomes a *series* of pictures. The list
    /// drains as it is used.
    private async void TakeSeriesShots()
    {
        // At most one shot per call: if the clock has passed several instants, the later ones wait
        // for later calls. An empty path turns series shots off.
        if (_shotSeries.Count == 0 || _shotPath.Length == 0 || _elapsed < _shotSeries[0])
            return;

        // The instant leaves the list before the await, so a call made while this one waits for
        // the frame cannot save the same instant twice.
        float at = _shotSeries[0];
        _shotSeries.RemoveAt(0);

        // For example "shots/run.png" at 1.5 s becomes "shots/run_1.500.png". Every ".png" in the
        // path is replaced.
        string path = _shotPath.Replace(".png", $"_{at:0.000}.png");
        // The viewport texture is read only after the frame has been drawn, so the picture holds
        // that frame and not a half-drawn one.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image image = GetViewport().GetTexture().GetImage();
        GD.Print($"CAPTURE series shot t={at:0.000} {path} result={image.SavePng(path)}");
    }

    /// Strikes up to `_salvageStripCount` of the host's salvage piles within
    /// 4 km of <paramref name="near"/>, nearest first, and reports how many of
    /// each kind went. Only the host with a salvage field can do this.
    private void StripSalvage(Node3D near)
    {
        var field = Zalteno.Core.World.Salvage.SalvageField.Current;
        if (field is not { IsAuthority: true } || WorldRuntime.Current is not { } runtime)
        {
            GD.PrintErr("CAPTURE salvage-strip: not the host, or no salvage field");
            return;
        }

        var piles = new List<Zalteno.Core.World.Salvage.SalvagePlacement>();
        Zalteno.Core.World.Salvage.SalvageSites.Near(
            runtime.Field,
            (float)near.GlobalPosition.X,
            (float)near.GlobalPosition.Z,
            4000f,
            runtime.HeightAt,
            piles);
        // Squared distance gives the same order as distance without the square root. Nearest first
        // means the count limit takes the closest piles.
        piles.Sort((a, b) =>
            a.Position.DistanceSquaredTo(near.GlobalPosition).CompareTo(
                b.Position.DistanceSquaredTo(near.GlobalPosition)));

        int stripped = 0;
        var byKind = new Dictionary<Zalteno.Core.World.Gen.Features.LandmarkKind, int>();
        foreach (var pile in piles)
        {
            // A limit of zero or less strips nothing.
            if (stripped >= _salvageStripCount) break;
            // A pile the strike refuses is skipped and does not count toward the limit.
            if (!field.ServerStrike(pile.Id, damage: 24f, from: pile.Position)) continue;
            stripped++;
            byKind[pile.Kind] = byKind.GetValueOrDefault(pile.Kind) + 1;
        }

        string report = string.Join(
            ", ",
            byKind.Select(pair => $"{pair.Value} {pair.Key}"));
        GD.Print($"CAPTURE salvage-strip: {stripped} of {piles.Count} pile(s) stripped ({report})");
    }

    /// Reports the monolith nearest to <paramref name="observer"/> within
    /// 3 km, then fires a ray from 40 m out across its shaft to tell whether it
    /// collides. With no monolith field in the session it says so and stops.
    private void ProbeMonolith(Node3D observer)
    {
        var field = Zalteno.Core.World.Landmarks.MonolithField.Current;
        if (field is null || WorldRuntime.Current is not { } runtime)
        {
            GD.PrintErr("CAPTURE monolith-at: no monolith field in this session");
            return;
        }

        var nearby = new List<Zalteno.Core.World.Landmarks.MonolithPlacement>();
        Zalteno.Core.World.Landmarks.MonolithSites.Near(
            runtime.Field,
            (float)observer.GlobalPosition.X, (float)observer.GlobalPosition.Z,
            radius: 3000f,
            runtime.HeightAt,
            nearby);
        if (nearby.Count == 0)
        {
            GD.PrintErr("CAPTURE monolith-at: none within reach of the player");
            return;
        }

        // A linear scan for the nearest. On a tie the earlier entry stays.
        var placement = nearby[0];
        foreach (var other in nearby)
            if (other.Position.DistanceTo(observer.GlobalPosition)
                < placement.Position.DistanceTo(observer.GlobalPosition))
                placement = other;

        GD.Print($"CAPTURE monolith-at: {nearby.Count} within {3000f:0} m; "
               + $"nearest {placement.Id} at {placement.Position.Snapped(Vector3.One * 0.1f)}, "
               + $"{placement.Position.DistanceTo(observer.GlobalPosition):0.0} m away; "
               + $"standing={field.StandingCount}");

        // Twenty metres up the shaft: from 40 m out, fire inward across it.
        Vector3 feet = placement.Position + Vector3.Up * 20f;
        // The ray runs along world X from 40 m on one side to 40 m on the other, 80 m in all,
        // crossing the shaft's centre line halfway.
        Vector3 outside = feet + new Vector3(40f, 0f, 0f);
        var query = PhysicsRayQueryParameters3D.Create(outside, feet - new Vector3(40f, 0f, 0f));
        // Only collision layer 1 can stop the ray.
        query.CollisionMask = 1;
        var hit = GetTree().Root.World3D.DirectSpaceState.IntersectRay(query);
        if (hit.Count == 0)
        {
            GD.PrintErr("CAPTURE monolith-at: a ray fired straight through it — the spire is scenery, not geometry");
            return;
        }

        Vector3 point = hit["position"].AsVector3();
        // A stop under 40 m means the ray struck before the centre line. For a shaft 3 m in radius
        // it would stop at about 37 m.
        float stop = (float)outside.DistanceTo(point);
        // The parent's name is reported, or "?" when the collider is not a node or has no parent.
        string body = (hit["collider"].AsGodotObject() as Node)?.GetParent()?.Name
                   ?? (StringName)"?";
        GD.Print($"CAPTURE monolith-at: ray stopped after {stop:0.0} m on '{body}' "
               + $"({(stop < 40f ? "solid" : "MISSED — went past the shaft")})");
    }

    /// The point on the nearest living animal within 60 m that `_gunAimZone`
    /// names, taken from its hit rig. Null when there is no zone, no animal or
    /// no such point.
    private Vector3? LiveMark(Vector3 from)
    {
        // Any missing link in the chain gives null. The 60 m range matches the one used for kills.
        if (_gunAimZone is not HitZone zone
            || AnimalField.Current?.Nearest(from, maxRange: 60f, aliveOnly: true)?.Body is not Animal body
            || body.HitBoxes is not HitRig rig
            || !rig.TryAimPoint(zone, out var point))
            return null;
        return point;
    }

    /// Kills the nearest living animal within 60 m of <paramref name="eye"/>
    /// through the server's own damage path — twice its health in damage — and
    /// reports how many piles the ground now holds.
    private void KillNearest(AnimalField field, Vector3 eye)
    {
        var record = field.Nearest(eye, maxRange: 60f, aliveOnly: true);
        if (record is null)
        {
            GD.PrintErr("CHECK nothing within 60 m to kill");
            return;
        }

        // Twice the species' full health is enough to kill whatever health remains. The printed
        // result is whatever the damage call returns.
        bool down = field.ServerDamage(record.Id, record.Species.MaxHealth * 2f, Actor.Mind.Quarry.Player(1));
        GD.Print($"CAPTURE killed {record.Species.Id} {record.Id} at {record.Position.DistanceTo(eye):0} m -> {down}, " +
                 $"ground now holds {DropField.Current?.Items.Count ?? 0} pile(s)");
    }

    private void ReportState()
    {
        var player = FindLocalPlayer();
        if (player is null)
        {
            GD.Print("CAPTURE no PlayerController found");
            return;
        }

        var animator = player.GetNodeOrNull<PlayerAnimator>("Animator");
        GD.Print($"CAPTURE pos={player.GlobalPosition.Snapped(Vector3.One * 0.001f)} " +
                 $"speed={player.PlanarSpeed:F2} " +
                 $"blend={player.LocomotionBlend.Snapped(new Vector2(0.01f, 0.01f))} " +
                 $"medium={player.Medium} sub={player.SubmersionDepth:F2} " +
                 $"waterDepth={player.WaterDepth:F2} " +
                 $"wading={player.IsWading} onFloor={player.IsOnFloor()} " +
                 $"flow={player.WaterFlow.Length():F2} " +
                 $"sprint={player.IsSprinting} crouch={player.IsCrouching} " +
                 $"anim={animator?.CurrentState ?? "-"}");

        ReportInventory(player);
    }

    /// Inventory state line: bag use, carry weight, the held stack, the hotbar
    /// and what is worn. Also lists every ground pile within 2 km with the
    /// ground height under it, so the drop path and the collider can be compared.
    private static void ReportInventory(PlayerController player)
    {
        var inventory = player.GetNodeOrNull<PlayerInventory>("Inventory");
        if (inventory is null)
        {
            GD.Print("CAPTURE no inventory on the local player");
            return;
        }

        // Only slots 0 to 8 are listed, and empty ones are dropped, so each entry keeps its index,
        // e.g. "0:x×3, 4:y×1".
        string hotbar = string.Join(", ", Enumerable.Range(0, 9)
            .Select(index => inventory.Hotbar(index) is { } stack ? $"{index}:{stack.ItemId}×{stack.Count}" : null)
            .Where(entry => entry is not null));
        string worn = string.Join(", ", inventory.Equipment.Stacks.Select(stack => stack.ItemId));
        int drops = DropField.Current?.Items.Count ?? 0;
        GD.Print($"CAPTURE bag slots={inventory.Main.UsedSlots}/{inventory.Main.Size} " +
                 $"weight={inventory.TotalWeight:F1}kg selected={inventory.Selected} " +
                 $"held={(inventory.Cursor[0] is { } held ? held.Label : "-")} ground={drops}");
        GD.Print($"CAPTURE hotbar [{hotbar}]  worn [{worn}]");

        if (DropField.Current is not { } field || player is not Node3D there
            || WorldRuntime.Current is not { } runtime)
            return;
        foreach (var dropped in field.Items)
        {
            // Piles outside the tree are skipped before their global position is read.
            if (!dropped.IsInsideTree() || dropped.GlobalPosition.DistanceTo(there.GlobalPosition) > 2000f)
                continue;
            var at = dropped.GlobalPosition;
            GD.Print($"CAPTURE drop {dropped.DropId} {dropped.Stack.ItemId} at {at} " +
                     $"ground={runtime.HeightAt((float)at.X, (float)at.Z):0.00} " +
                     $"settled={dropped.Settled} {at.DistanceTo(there.GlobalPosition):0.0} m away");
        }
    }

    /// <summary>
    /// Depth-first in child order. The root itself counts, and the first match wins.
    /// </summary>
    private static T? FindChild<T>(Node root) where T : Node
    {
        if (root is T found) return found;
        foreach (var child in root.GetChildren())
        {
            var hit = FindChild<T>(child);
            if (hit is not null) return hit;
        }

        return null;
    }

    private void ProbeSample()
    {
        // The skeleton and bones are looked up once and then cached. If no skeleton is found, the
        // lookup is tried again on the next call.
        if (_skel is null)
        {
            var player = FindLocalPlayer();
            if (player is null) return;
            _skel = FindChild<Skeleton3D>(player);
            if (_skel is null) return;
            _lf = _skel.FindBone("LeftFoot");
            _rf = _skel.FindBone("RightFoot");
            GD.Print($"PROBE bones LeftFoot={_lf} RightFoot={_rf} on {_skel.Name}");
        }

        // FindBone gives -1 for a missing bone. Without both feet nothing is sampled.
        if (_lf < 0 || _rf < 0) return;
        var p = FindLocalPlayer();
        if (p is null) return;

        // Bone poses are relative to the skeleton, not the world, so the body's own travel does
        // not enter the slide sum; only foot motion within the rig does.
        _samples.Add((_skel.GetBoneGlobalPose(_lf).Origin,
                      _skel.GetBoneGlobalPose(_rf).Origin,
                      new Vector3(p.LocomotionBlend.X, 0, p.LocomotionBlend.Y)));
    }

    private void ProbeReport()
    {
        if (!_probe || _samples.Count < 8) return;

        // The wanted direction is the latest sample's locomotion blend
        var last = _samples[^1];
        var wantDir = new Vector2(last.blend.X, last.blend.Z);
        // A blend shorter than 0.05 has no usable direction.
        if (wantDir.Length() < 0.05f)
        {
            GD.Print("PROBE body barely moved");
            return;
        }
        wantDir = wantDir.Normalized();

        // Sum the ground-plane motion of the lower (planted) foot between
        // consecutive samples where the same foot stays lower. A planted foot
        // should not move; whatever it does move is slide.
        var slip = Vector2.Zero;

        for (int i = 0; i < _samples.Count - 1; i++)
        {
            var a = _samples[i];
            var b = _samples[i + 1];
            // The lower foot is taken as the planted one. On equal heights the left foot wins.
            bool aLeftGround = a.left.Y <= a.right.Y;
            bool bLeftGround = b.left.Y <= b.right.Y;
            if (aLeftGround != bLeftGround) continue; // foot changed — not a planted interval

            Vector3 posA = aLeftGround ? a.left : a.right;
            Vector3 posB = bLeftGround ? b.left : b.right;
            Vector2 d = new Vector2(posB.X - posA.X, posB.Z - posA.Z);
            slip += d;
        }

        // Under 1 cm of total slide counts as none.
        if (slip.Length() < 0.01f)
            GD.Print($"PROBE want={wantDir.Snapped(Vector2.One * 0.01f)} no foot slide");
        else
        {
            // A planted foot sliding one way implies the body travelling the other.
            Vector2 implied = (-slip).Normalized();
            // Mirror sideways to compare against the locomotion blend.
            implied = new Vector2(-implied.X, implied.Y);
            // Both vectors are unit length, so the dot lies in [-1, 1]. Near 1 means the slide
            // agrees with the wanted direction.
            GD.Print($"PROBE want={wantDir.Snapped(Vector2.One * 0.01f)} " +
                     $"slide={slip.Snapped(Vector2.One * 0.001f)} " +
                     $"implied={implied.Snapped(Vector2.One * 0.01f)} " +
                     $"dot={implied.Dot(wantDir):F3}");
        }
    }

    private ThirdPersonCamera? PlayerRig()
    {
        // The cached camera is reused only while it is still alive and in the tree. Otherwise it
        // is looked up again.
        if (_rig is not null && GodotObject.IsInstanceValid(_rig) && _rig.IsInsideTree())
            return _rig;

        // With owned false the search also finds nodes created in code, not just those saved in a
        // scene.
        _rig = GetTree().Root.FindChild("PlayerCamera", true, false) as ThirdPersonCamera;
        return _rig;
    }

    private PlayerController? FindLocalPlayer()
    {
        // In a session, remote players are in this tree too, so take the
        // simulated one under the session's roster; otherwise the first
        // player controller in the tree.
        if (GameSession.Current is { } session)
        {
            // Only direct children of the roster are checked. With no simulated player there, the
            // tree-wide search below takes over.
            foreach (var child in session.PlayersRoot.GetChildren())
                if (child is PlayerController owned && owned.Simulated) return owned;
        }

        return FindFirst(GetTree().Root);
    }

    /// <summary>
    /// Depth-first over descendants only. The node passed in is never tested itself.
    /// </summary>
    private static PlayerController? FindFirst(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is PlayerController c) return c;
            var hit = FindFirst(child);
            if (hit is not null) return hit;
        }
        return null;
    }
}
