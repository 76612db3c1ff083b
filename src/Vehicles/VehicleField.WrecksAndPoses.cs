using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Persistence;

namespace Zalteno.Core.Vehicles;

public sealed partial class VehicleField : Node
{
    /// <summary>
    /// Order matters: the destroyed set is filled first so that destroyed records are skipped
    /// below, and records are restored before UpdateStreaming so bodies spawn from their final
    /// poses.
    /// </summary>
    private void Begin()
    {
        _started = true;
        _store = VehicleStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        foreach (long dead in _store.Destroyed)
        {
            _destroyed.Add(dead);
            // A destroyed id with no saved time counts as destroyed at time 0, which is what
            // ExpireDestroyedWrecks measures the two days from.
            _destroyedAt[dead] = _store.DestroyedAt.TryGetValue(dead, out double t) ? t : 0;
        }
        int restored = 0;
        foreach (VehicleRecord record in _store.Records)
        {
            if (_destroyed.Contains(record.Id)) continue;
            // Placed ids carry bit 62 and a counter in the low 32 bits. _nextPlaced moves past the
            // highest one restored so that new placements never reuse an id; a stored (1 << 62) |
            // 7 makes it at least 8.
            if ((record.Id & (1L << 62)) != 0) _nextPlaced = Math.Max(_nextPlaced, (record.Id & 0xFFFFFFFF) + 1);
            // restored only counts lost poses, so each lost record gets its own slot along X: 0 m,
            // 8 m, 16 m and so on.
            if (IsLostPose(record)) RecoverLostPose(record, restored++);
            // Runs after recovery, so a recovered record is already at rest and stays put.
            SettleIfAirborne(record);
            _records[record.Id] = record;
        }
        if (_store.Records.Count > 0) GD.Print($"[vehicles] restored {_store.Records.Count} vehicle(s)");
        UpdateStreaming();
    }

    /// <summary>A record whose pose was never written: position at the origin and an identity rotation.</summary>
    internal static bool IsLostPose(VehicleRecord record)
        => record.Position == Vector3.Zero && record.Rotation == Quaternion.Identity;

    /// <summary>Puts a record saved at the origin back in the world: a seeded wreck returns to its
    /// site if the world still has it, anything else is set down on the ground along the X axis,
    /// eight metres apart per slot.</summary>
    private void RecoverLostPose(VehicleRecord record, int slot)
    {
        var world = Session.Runtime;
        if (world is null) return;
        // A seeded record only goes back to its crash site if the world still generates a site
        // with the same id.
        if (record.Seeded && SeededSite(world, record.Id) is WreckPlacement site)
        {
            (record.Position, record.Rotation) = RestingPose(record.Spec, site.Position, site.Yaw, record.IsRepaired);
            GD.Print($"[vehicles] {record.Id} was saved at the origin; back on its crash site at {record.Position}");
            return;
        }
        Vector3 at = new(slot * 8f, 0f, 0f);
        at.Y = world.HeightAt((float)at.X, (float)at.Z);
        (record.Position, record.Rotation) = RestingPose(record.Spec, at, 0f, record.IsRepaired);
        GD.Print($"[vehicles] {record.Id} ({record.SpecId}) was saved at the origin; its spot is lost, set down at {record.Position}");
    }

    /// <summary>The seeded site whose id matches, searched within the site's reach around its
    /// centre, or null if the world has none.</summary>
    private static WreckPlacement? SeededSite(WorldRuntime world, long id)
    {
        var (cx, cz) = WreckSites.CentreOf(id);
        var sites = new List<WreckPlacement>();
        // The search radius comes from the id itself, so the site is found without a player
        // nearby.
        WreckSites.Near(world.Field, cx, cz, WreckSites.SiteReach(id), world.HeightAt, sites);
        foreach (WreckPlacement s in sites)
            if (s.Id == id) return s;
        return null;
    }

    /// <summary>A destroyed wreck site may come back once two days have passed since it was destroyed.</summary>
    public static bool ShouldRespawnWreck(double destroyedAt, double now)
        => Catchup.Elapsed(destroyedAt, now) >= WreckRespawnDays * 86400d;

    /// <summary>An unseeded, unanchored wreck at stage 0 decays five days after it was wrecked.</summary>
    public static bool ShouldDecayWrecked(bool seeded, int stage, bool anchored, double wreckedSince, double now)
    {
        if (seeded) return false;
        if (stage != 0) return false;
        if (anchored) return false;
        // NaN means the wreck clock is not running, so there is nothing to decay.
        if (double.IsNaN(wreckedSince)) return false;
        return Catchup.Elapsed(wreckedSince, now) >= WreckedDecayDays * 86400d;
    }

    /// <summary>Weathering over the given number of days: the fuel seeps away with a 40-day time
    /// constant and the health rusts by RustPerDay a day, never below half (health already at or
    /// below half stays). Returns (fuel, health).</summary>
    public static (float Fuel, float Health) Weathered(float fuel, float health, double days)
    {
        if (days <= 0) return (fuel, health);
        // Exponential seepage: 40 L over 40 days leaves 40 * e^-1, about 14.7 L.
        float f = fuel * (float)Math.Exp(-days / FuelLifeDays);
        // The floor of 0.5 applies only to health above half, so health of 0.4 neither rusts nor
        // gets raised.
        float d = health > RustFloor ? Mathf.Max(RustFloor, health - RustPerDay * (float)days) : health;
        return (f, d);
    }

    /// <summary>Weathers every record due for a step; a vehicle in use only has its clock reset.
    /// Wrecks that decayed are removed.</summary>
    private void WeatherAll(double now, double minStep)
    {
        List<long>? decayed = null;
        foreach (VehicleRecord record in _records.Values)
        {
            // A body can be freed while still in the map, so a stale entry counts as having no
            // body.
            bool hasBody = _bodies.TryGetValue(record.Id, out Vehicle? body) && GodotObject.IsInstanceValid(body);
            if (hasBody && IsVehicleInUse(body!))
            {
                record.Since = now;
                // A vehicle in use stops its wreck clock unless it is an unseeded stage-0 wreck.
                if (record.Stage > 0 || record.Seeded) record.WreckedSince = double.NaN;
            }
            else if (double.IsNaN(record.Since) || !(Catchup.Elapsed(record.Since, now) < minStep))
            {
                // Ids are collected here and removed after the loop, because ServerRemove takes
                // entries out of _records during enumeration.
                if (Weather(record, now, hasBody)) (decayed ??= new List<long>()).Add(record.Id);
            }
        }
        if (decayed is null) return;
        foreach (long id in decayed)
        {
            GD.Print($"[vehicles] wrecked vehicle {id} decayed after 5 days");
            ServerRemove(id);
        }
    }

    /// <summary>One weathering step for a record: fuel and rust, scavengers stripping the upper
    /// repair stage of an unspawned vehicle, and the decay clock of an unseeded wreck. Anchored
    /// vehicles do not weather. Returns true when the wreck has decayed.</summary>
    private bool Weather(VehicleRecord record, double now, bool hasBody)
    {
        // The first step only starts the clocks; nothing weathers until a later step has a start
        // time to measure from.
        if (double.IsNaN(record.Since))
        {
            record.Since = now;
            if (!record.Seeded && record.Stage == 0 && !Anchors.Covers(record.Position)) record.WreckedSince = now;
            return false;
        }
        double since = record.Since;
        // The old start time is kept in since, so days and the scavenger window cover the span
        // that just ended.
        record.Since = Catchup.Advance(since, now);
        bool anchored = Anchors.Covers(record.Position);
        // Seeded, repaired or anchored vehicles never run the decay clock.
        if (record.Seeded || record.Stage > 0 || anchored) record.WreckedSince = double.NaN;
        if (anchored) return false;

        double days = Catchup.Elapsed(since, now) / 86400d;
        (float fuel, float health) = Weathered(record.Fuel, record.Health, days);
        // A broadcast is only sent for a loss above half a litre of fuel or 0.005 health, so tiny
        // steps stay quiet.
        bool changed = record.Fuel - fuel > 0.5f || record.Health - health > 0.005f;
        // Worked out before fuel is overwritten; five litres or more is reported to returning
        // players.
        float seeped = record.Fuel - fuel;
        record.Fuel = fuel;
        record.Health = health;
        if (seeped >= 5f)
            Homecoming.Note(record.Position, $"The {record.Spec.Name}'s tank seeped {seeped:0} L", now, true);

        // Scavengers only strip vehicles with no body that have at least one repair stage to lose.
        if (!hasBody && record.Stage > 0 && Session.Runtime is { } world)
        {
            float exposure = 0.04f * Scavengers.Exposure(world.Field, record.Position);
            // Folds the 64-bit id into 32 bits by XOR of its halves, so the same record always
            // gives the same key.
            uint key = (uint)record.Id ^ (uint)(record.Id >> 32);
            if (Scavengers.TakenOn(Session.WorldSeed, key, since, now, exposure) is double takenAt)
            {
                // Read before KnockBackTo: Stages[Stage - 1] is the stage about to be lost.
                RepairStage lost = record.Spec.Stages[record.Stage - 1];
                record.KnockBackTo(record.Stage - 1);
                changed = true;
                GD.Print($"[vehicles] scavengers stripped {record.Id} ({record.SpecId}) of {lost.Name}");
                Homecoming.Note(record.Position, $"Scavengers stripped the {record.Spec.Name}: {lost.Name} gone", takenAt, true);
            }
        }

        if (!record.Seeded && record.Stage == 0)
        {
            // A stage-0 wreck whose clock was cleared starts it again now, so decay counts from
            // this step.
            if (double.IsNaN(record.WreckedSince)) record.WreckedSince = now;
            else if (!hasBody && ShouldDecayWrecked(record.Seeded, record.Stage, false, record.WreckedSince, now)) return true;
        }
        if (changed) BroadcastRecord(record);
        return false;
    }

    /// <summary>A record saved two metres or more above its resting pose is set down on the
    /// ground or floor beneath it.</summary>
    private void SettleIfAirborne(VehicleRecord record)
    {
        Vector3 from = record.Position;
        (Vector3 rest, Quaternion rot) = RestingPose(record.Spec, from, YawOf(record.Rotation), record.IsRepaired);
        // Only a gap of 2 m or more is corrected; smaller offsets keep their saved height.
        if (from.Y - rest.Y < AirborneOnLoad) return;
        record.Position = rest;
        record.Rotation = rot;
        GD.Print($"[vehicles] {record.Id} was saved {from.Y - rest.Y:0} m up; set down on the ground/floor");
    }

    /// <summary>Heading of a rest pose (unit y): the horizontal component of its forward axis.</summary>
    public static float YawOf(Quaternion rotation) => YawOf(new Basis(rotation.Normalized()));

    public static float YawOf(Basis basis)
    {
        Vector3 forward = basis.Z;
        // A forward axis that is nearly vertical (horizontal length under 0.1) has no usable
        // heading and gives yaw 0. Forward along +Z gives 0.
        return (float)(new Vector2(forward.X, forward.Z).LengthSquared() > 0.01f ? Mathf.Atan2(forward.X, forward.Z) : 0f);
    }

    /// <summary>A resting pose on the ground or a building floor, whichever is beneath. Four probes
    /// around the spot decide whether the surface is flat enough to align to; otherwise the pose
    /// follows the surface normal found under the spot. The heading keeps the given yaw.</summary>
    public (Vector3 Position, Quaternion Rotation) GroundOrFloorPose(Vector3 at, float yaw, PhysicsDirectSpaceState3D? space = null)
    {
        space ??= (GetViewport()?.GetWorld3D() ?? GetTree()?.Root?.World3D)?.DirectSpaceState;
        WorldRuntime? world = Session.Runtime ?? WorldRuntime.Current;
        return ComputeGroundOrFloorPose(at, yaw, space, world);
    }

    /// <summary>Static form, for callers without a field node.</summary>
    public static (Vector3 Position, Quaternion Rotation) ComputeGroundOrFloorPose(
        Vector3 at, float yaw, PhysicsDirectSpaceState3D? space = null, WorldRuntime? world = null)
    {
        space ??= Engine.GetMainLoop() is SceneTree tree ? tree.Root?.World3D?.DirectSpaceState : null;
        world ??= WorldRuntime.Current;
        // The hit under the spot gives the rest height; its normal is the fallback up axis when
        // the probes cannot give a tilt.
        ProbeSurface(space, world, at, (float)at.Y, out Vector3 g, out Vector3 ignore);
        float restY = (float)g.Y;
        Vector3 nUp = ignore;

        Basis flat = new(Vector3.Up, yaw);
        // Probes are 1.5 m ahead and behind along the heading and 0.85 m to either side.
        Vector3 fwd = -flat.Z;
        Vector3 side = flat.X;
        Vector3 f = flat.Z;
        Vector3 pFwd = new(at.X + fwd.X * 1.5f, restY, at.Z + fwd.Z * 1.5f);
        Vector3 pBack = new(at.X + f.X * 1.5f, restY, at.Z + f.Z * 1.5f);
        Vector3 pLeft = new(at.X - side.X * 0.85f, restY, at.Z - side.Z * 0.85f);
        Vector3 pRight = new(at.X + side.X * 0.85f, restY, at.Z + side.Z * 0.85f);
        bool drvAlong = ProbeSurface(space, world, pFwd, restY, out Vector3 avFwd, out ignore);
        bool ovAlong = ProbeSurface(space, world, pBack, restY, out Vector3 avBack, out ignore);
        bool drvCross = ProbeSurface(space, world, pLeft, restY, out Vector3 avLeft, out ignore);
        bool ovCross = ProbeSurface(space, world, pRight, restY, out Vector3 avRight, out ignore);
        // A probe that lands more than 2 m (lengthwise) or 1.5 m (sideways) from the centre height
        // counts as a different surface, such as a ledge or the floor below.
        bool floorAlongConsistent =
            drvAlong && ovAlong &&
            Mathf.Abs(avFwd.Y - restY) < 2.0 &&
            Mathf.Abs(avBack.Y - restY) < 2.0;
        bool floorCrossConsistent =
            drvCross && ovCross &&
            Mathf.Abs(avLeft.Y - restY) < 1.5 &&
            Mathf.Abs(avRight.Y - restY) < 1.5;
        if (floorAlongConsistent && floorCrossConsistent)
        {
            Vector3 along = ((avFwd - avBack).Normalized());
            Vector3 cross = ((avRight - avLeft).Normalized());
            Vector3 test = cross.Cross(along).Normalized();
            // A tilt whose up component is below 0.35 (about 70 degrees from vertical) is
            // rejected, and the centre normal stays.
            if (test.Y >= 0.35f)
            {
                nUp = test;
                float MedRy = (float)((avFwd.Y + avBack.Y + avLeft.Y + avRight.Y) * 0.25);
                // The average of the four probes may raise the rest height by up to 0.5 m, so a
                // vehicle on a bump does not sink into the higher side; it never lowers it.
                if (Mathf.Abs(MedRy - restY) < 0.5f) restY = Mathf.Max(restY, MedRy);
            }
        }
        else if (floorAlongConsistent)
        {
            Vector3 along = ((avFwd - avBack).Normalized());
            Vector3 test = nUp.Cross(along).Normalized().Cross(along).Normalized();
            if (test.Y >= 0.35f) nUp = test;
        }

        Vector3 projected = new Basis(Vector3.Up, yaw).Z;
        // Projects the yaw heading onto the plane of the surface, falling back to the side axis
        // and then to Vector3.Back when the projection collapses.
        Vector3 hdgFwd = projected - nUp * projected.Dot(nUp);
        if (hdgFwd.LengthSquared() < 0.001f)
        {
            Vector3 side2 = new Basis(Vector3.Up, yaw).X;
            hdgFwd = side2 - nUp * side2.Dot(nUp);
            if (hdgFwd.LengthSquared() < 0.001f) hdgFwd = Vector3.Back;
        }
        Vector3 fwd2 = hdgFwd.Normalized();
        Vector3 rightDir = nUp.Cross(fwd2).Normalized();
        // Up is rebuilt from forward and right so that the basis is orthonormal before it becomes
        // a quaternion.
        nUp = fwd2.Cross(rightDir).Normalized();
        Basis basis = new(rightDir, nUp, fwd2);
        // The extra 0.05 m keeps the body from starting inside the surface.
        return (new Vector3(at.X, restY + 0.05f, at.Z), basis.GetRotationQuaternion());
    }

    /// <summary>Casts a ray down through pos against the ground and floor layers and accepts a hit
    /// whose normal points up enough. Falls back to the terrain height and normal when `world` is
    /// present, else to referenceY with an up normal. Returns false only when no surface was found.</summary>
    private static bool ProbeSurface(PhysicsDirectSpaceState3D? space, WorldRuntime? world, Vector3 pos,
        float referenceY, out Vector3 hitPoint, out Vector3 hitNormal)
    {
        float terrY = world?.HeightAt((float)pos.X, (float)pos.Z) ?? referenceY;
        // A point more than 1.5 m above the terrain is taken to be on a floor, and the ray starts
        // 1.8 m above it. Otherwise it starts at least 3 m above the terrain: terrain 10 and a
        // point at 10.5 give a start at 13.
        float start = pos.Y > terrY + 1.5f ? (float)pos.Y + 1.8f : Mathf.Max((float)pos.Y + 2.5f, terrY + 3f);
        float end = (float)Mathf.Min(pos.Y - 15f, terrY - 5f);
        if (space is not null)
        {
            var query = PhysicsRayQueryParameters3D.Create(new Vector3(pos.X, start, pos.Z), new Vector3(pos.X, end, pos.Z), GroundOrFloorMask);
            var hit = space.IntersectRay(query);
            if (hit.Count > 0)
            {
                Vector3 n = hit[Interned.Key("normal")].AsVector3().Normalized();
                // Hits steeper than an up component of 0.35 are ignored and fall back to terrain.
                if (n.Y >= 0.35f) { hitPoint = hit[Interned.Key("position")].AsVector3(); hitNormal = n; return true; }
            }
        }
        if (world is not null)
        {
            hitPoint = new Vector3(pos.X, world.HeightAt((float)pos.X, (float)pos.Z), pos.Z);
            hitNormal = AnalyticTerrainNormal(world, (float)pos.X, (float)pos.Z);
            return true;
        }
        hitPoint = new Vector3(pos.X, referenceY, pos.Z);
        hitNormal = Vector3.Up;
        return false;
    }

    private static Vector3 AnalyticTerrainNormal(WorldRuntime world, float x, float z, float span = 2f)
    {
        float dx = world.HeightAt(x + span, z) - world.HeightAt(x - span, z);
        float dz = world.HeightAt(x, z + span) - world.HeightAt(x, z - span);
        // Central differences over 4 m: on flat ground dx = dz = 0 and the normal is straight up.
        return new Vector3(-dx, 2f * span, -dz).Normalized();
    }

    /// <summary>Resting pose for a vehicle of the given spec: afloat for a floating spec on water
    /// deep enough, else on the ground or floor; a repaired craft rests half a metre higher along
    /// its up axis.</summary>
    public (Vector3 Position, Quaternion Rotation) RestingPose(VehicleSpec spec, Vector3 at, float yaw, bool repaired = true)
    {
        WorldRuntime? world = Session.Runtime ?? WorldRuntime.Current;
        if (spec.Floats && world is not null)
        {
            var afloat = AfloatPose(world, spec, at, yaw);
            if (afloat is not null) return afloat.Value;
        }
        (Vector3 rest, Quaternion rotation) = GroundOrFloorPose(at, yaw);

        // Only crafts are lifted, and along their own up axis, so a tilted craft is lifted at the
        // same tilt.
        if (repaired && spec.Kind == "craft") rest += new Basis(rotation).Y * Craft.ParkHeight;
        return (rest, rotation);
    }

    private (Vector3 Position, Quaternion Rotation) WreckPose(WreckPlacement wreck)
    {
        VehicleSpec spec = VehicleSpec.Get(wreck.SpecId);
        if (spec.Floats && Session.Runtime is { } world)
        {
            Vector3 w = wreck.Position;
            float ground = world.HeightAt((float)w.X, (float)w.Z);
            // With no water here the surface counts as 0, and the Max keeps the wreck on the
            // ground.
            float surf = WaterLevel.At(world.Field, (float)w.X, (float)w.Z, ground, out float whyIgnore) ? whyIgnore : 0f;
            float restY = Mathf.Max(ground, surf - BoatProfile.For(spec.Id).Draft);
            return (new Vector3(w.X, restY, w.Z), new Basis(Vector3.Up, wreck.Yaw).GetRotationQuaternion());
        }
        return GroundOrFloorPose(wreck.Position, wreck.Yaw);
    }

    /// <summary>Pose afloat on water deep enough for the spec's draft. <c>null</c> = not floating here.</summary>
    public static (Vector3 Position, Quaternion Rotation)? AfloatPose(WorldRuntime world, VehicleSpec spec, Vector3 at, float yaw)
    {
        float ground = world.HeightAt((float)at.X, (float)at.Z);
        float draft = BoatProfile.For(spec.Id).Draft;
        // The water must be at least draft + 0.15 m deep: a 0.5 m draft needs 0.65 m.
        if (!WaterLevel.At(world.Field, (float)at.X, (float)at.Z, ground, out float surfY) || surfY - ground < draft + 0.15f)
            return null;
        return (new Vector3(at.X, surfY - draft, at.Z), new Basis(Vector3.Up, yaw).GetRotationQuaternion());
    }

    /// <summary>A destroyed wreck site becomes ready to respawn two days after its destruction,
    /// once no player body is within StreamInRadius of the site.</summary>
    private void ExpireDestroyedWrecks(double now)
    {
        if (_destroyed.Count == 0) return;
        var ready = new List<long>();
        // Squared radius, compared with squared horizontal distance, so height is ignored.
        float radius2 = StreamInRadius * StreamInRadius;
        foreach (long id in _destroyed)
        {
            if (!ShouldRespawnWreck(_destroyedAt.GetValueOrDefault(id), now)) continue;
            var (cx, cz) = WreckSites.CentreOf(id);
            bool anyone = false;
            foreach (Node3D body in Session.Bodies.Values)
                if (GodotObject.IsInstanceValid(body) && body.IsInsideTree())
                {
                    Vector3 p = body.GlobalPosition;
                    float dx = (float)(p.X - cx), dz = (float)(p.Z - cz);
                    if (dx * dx + dz * dz < radius2) { anyone = true; break; }
                }
            if (!anyone) ready.Add(id);
        }
        if (ready.Count == 0) return;
        // Removed after the loop because _destroyed cannot change while it is enumerated.
        foreach (long id in ready)
        {
            _destroyed.Remove(id);
            _destroyedAt.Remove(id);
        }
        GD.Print($"[vehicles] {ready.Count} destroyed wreck site(s) ready to respawn");
        // Saved at once, so a restart does not bring back sites that are no longer destroyed.
        _store?.Capture(_records.Values, _destroyed, _destroyedAt);
        _store?.Save();
    }

    /// <summary>Seeds the wreck sites within WreckStreamRadius of each player body that have no
    /// record and were not destroyed: spawns those near a player and scatters the spec's wreck
    /// drops beside each.</summary>
    private void ScanForWrecks()
    {
        ExpireDestroyedWrecks(Catchup.Now);
        WorldRuntime? world = Session.Runtime;
        foreach (Node3D body in Session.Bodies.Values)
        {
            if (!GodotObject.IsInstanceValid(body) || !body.IsInsideTree()) continue;
            _scratch.Clear();
            Vector3 s = body.GlobalPosition;
            WreckSites.Near(world!.Field, (float)s.X, (float)s.Z, WreckStreamRadius, world.HeightAt, _scratch, _wreckMemo);
            foreach (WreckPlacement w in _scratch)
            {
                // Sites that already have a record or are still destroyed are never seeded twice.
                if (_records.ContainsKey(w.Id) || _destroyed.Contains(w.Id)) continue;
                (Vector3 rest, Quaternion rotation) = WreckPose(w);
                var record = new VehicleRecord { Id = w.Id, SpecId = w.SpecId, Position = rest, Rotation = rotation, Seeded = true };
                record.KnockBackTo(0);
                _records[record.Id] = record;
                // Every client learns of the record, but the server only builds a body when a
                // player is within StreamInRadius.
                Rpc(MethodName.SpawnVehicle, record.ToArray());
                if (DistanceToNearestPlayer(record.Position) <= StreamInRadius) SpawnLocal(record);
                Basis basis = new(record.Rotation);
                int i = 0;
                foreach (RecipeIngredient drop in record.Spec.WreckDrops)
                {
                    // A skipped drop takes no slot, so the drops that are placed stay 0.9 m apart
                    // in a row 2.4 m to the side: -1.2, -0.3, 0.6 and so on.
                    if (!ItemDatabase.Has(drop.ItemId) || drop.Count <= 0) continue;
                    Vector3 offset = basis * new Vector3(2.4f, 0.6f, -1.2f + i++ * 0.9f);
                    Session.Drops.ServerSpawn(new ItemStack(drop.ItemId, drop.Count), record.Position + offset, Vector3.Zero, Vector3.Zero);
                }
            }
        }
    }

    /// <summary>Frees seats whose occupant is gone or dead, and puts riders out of a wrecked
    /// vehicle that has nearly stopped.</summary>
    private void EvictDeadRiders()
    {
        foreach (Vehicle body in _bodies.Values)
        {
            // Wrecked here means not repaired and moving slower than 2 m/s.
            bool wrecked = !body.Record.IsRepaired && body.Motion.Length() < WreckExitSpeed;
            foreach (Vehicle.Seat seat in body.Seats)
            {
                if (seat.IsFree) continue;
                if (!Session.Bodies.TryGetValue(seat.OccupantPeer, out Node3D? node)
                    || node is not PlayerController pc || pc.IsDead)
                {
                    // Seats of missing or dead players are freed without a message.
                    SetSeatEverywhere(body.VehicleId, seat.Index, 0);
                    continue;
                }
                if (wrecked)
                {
                    GD.Print($"[vehicles] {body.VehicleId} wrecked: peer {seat.OccupantPeer} put out of {seat.Label}");
                    SetSeatEverywhere(body.VehicleId, seat.Index, 0);
                    Tell(pc, $"The {body.Record.Spec.Name} is wrecked. You climb out.");
                }
            }
        }
    }

    // --- server operations ---
    public Vehicle? ServerPlace(string specId, Vector3 position, float yaw, bool wreck = false)
    {
        if (!IsAuthority || !VehicleSpec.Has(specId)) return null;
        WorldRuntime? world0 = Session.Runtime;
        if (world0 is not null)
        {
            Vector3 outside = CampSites.OutsideWards(CampSites.Of(world0.Field), position, CampWardClearance);
            if (outside != position)
            {
                GD.Print($"[vehicles] {specId} would have stood inside a camp ward: placed outside it instead");
                // The height is reset to terrain after being moved out of a ward; RestingPose then
                // finds the actual surface.
                position = new Vector3(outside.X, world0.HeightAt((float)outside.X, (float)outside.Z), outside.Z);
            }
        }
        (Vector3 rest, Quaternion rotation) = RestingPose(VehicleSpec.Get(specId), position, yaw, repaired: !wreck);
        var record = new VehicleRecord { Id = (1L << 62) | _nextPlaced++, SpecId = specId, Position = rest, Rotation = rotation };
        // A wreck starts at stage 0; anything else gets all stages and a full tank.
        if (wreck) record.KnockBackTo(0); else { record.KnockBackTo(record.Spec.Stages.Count); record.Fuel = record.Spec.FuelCapacity; }
        SpawnEverywhere(record);
        return Find(record.Id);
    }

    public bool ServerDrop(long id, float height)
    {
        if (!IsAuthority || !_bodies.TryGetValue(id, out Vehicle? v) || v.Pilot is not null) return false;
        Transform3D t = v.GlobalTransform;
        ParkEverywhere(v, t.Origin + Vector3.Up * height, t.Basis.GetRotationQuaternion());
        // After being lifted, control stays with the server's own peer.
        SetControllerEverywhere(v, _net.LocalPeerId);
        return true;
    }

    public bool ServerFix(long id)
    {
        if (!IsAuthority || !_records.TryGetValue(id, out VehicleRecord? record)) return false;
        record.KnockBackTo(record.Spec.Stages.Count);
        record.Fuel = record.Spec.FuelCapacity;
        record.Health = 1f;
        BroadcastRecord(record);
        return true;
    }

    /// <summary>Wrecks a vehicle through the damage path; a vehicle the damage destroys is removed.</summary>
    public bool ServerWreck(long id)
    {
        if (!IsAuthority || !_records.TryGetValue(id, out VehicleRecord? record)) return false;
        if (ServerApplyDamage(record, 0f, -1) == VehicleDamageOutcome.Destroyed)
        {
            ServerDestroy(id);
            return true;
        }
        BroadcastRecord(record);
        return true;
    }

    public bool ServerRemove(long id)
    {
        if (!IsAuthority) return false;
        bool had = _records.ContainsKey(id) || _bodies.ContainsKey(id);
        // Ids with bit 17 set are marked destroyed even when nothing is found, so the site is not
        // seeded again until it respawns.
        if ((id & (1L << 17)) != 0 && _destroyed.Add(id))
            _destroyedAt[id] = Catchup.Now;
        if (!had) return false;
        Rpc(MethodName.RemoveVehicle, id);
        RemoveLocal(id);
        // Captured after RemoveLocal so the saved state no longer holds the record.
        _store?.Capture(_records.Values, _destroyed, _destroyedAt);
        _store?.Save();
        return true;
    }

    // --- local lifecycle ---
    private void SpawnEverywhere(VehicleRecord record)
    {
        _records[record.Id] = record;
        Rpc(MethodName.SpawnVehicle, record.ToArray());
        SpawnLocal(record);
    }

    private void SpawnLocal(VehicleRecord record)
    {
        // Spawning twice is a no-op, since SpawnEverywhere and the streaming path can both reach
        // here.
        if (_bodies.ContainsKey(record.Id)) return;
        // Any kind not listed becomes a Helicopter.
        Vehicle node = record.Spec.Kind switch { "car" => new Car { Record = record }, "boat" => new Boat { Record = record },
            "craft" => new Craft { Record = record }, "jet" => new Jet { Record = record }, _ => new Helicopter { Record = record } };
        node.Name = $"V{record.Id}";
        node.Field = this;
        // The transform is set before AddChild so the node enters the tree at its pose.
        node.Transform = new Transform3D(new Basis(record.Rotation.Normalized()), record.Position);
        AddChild(node);
        _bodies[record.Id] = node;
        node.Park(record.Position, record.Rotation);
    }

    private void RemoveLocal(long id)
    {
        // This adds no destroyed time; ExpireDestroyedWrecks reads a missing time as 0.
        _destroyed.Add(id);
        if (_bodies.Remove(id, out Vehicle? body))
        {
            foreach (Vehicle.Seat seat in body.Seats)
            {
                PlayerController? rider = seat.Occupant;
                if (rider is not null) Tell(rider, "The vehicle was destroyed!");
                body.AssignSeat(seat.Index, 0, null);
            }
            // GlobalPosition needs the node in the tree, so the effects are skipped otherwise.
            if (body.IsInsideTree())
            {
                Vector3 at = body.GlobalPosition + Vector3.Up * 0.8f;
                float size = WreckBlastSize;
                ulong seed = ImpactFX.ShrapnelSeed(id, true);
                ImpactFX.Explosion(at, size, null, seed);
                if (!LaunchOptions.Headless) Sfx.Play(SfxCue.PieceBreak, body.GlobalPosition, 2f);
            }
            body.QueueFree();
        }
        _records.Remove(id);
    }

    /// <summary>Frees a vehicle's body, writing its pose back to the record and emptying its
    /// seats, so only the record remains.</summary>
    private void FreeVehicleBody(long id)
    {
        if (!_bodies.Remove(id, out Vehicle? body)) return;
        if (GodotObject.IsInstanceValid(body))
        {
            VehicleRecord record = body.Record;
            // A body outside the tree has no global transform, so its local one is saved instead.
            if (body.IsInsideTree()) { record.Position = body.GlobalPosition; record.Rotation = body.GlobalBasis.Orthonormalized().GetRotationQuaternion(); }
            else { record.Position = body.Position; record.Rotation = body.Basis.Orthonormalized().GetRotationQuaternion(); }
            record.Fuel = body.Record.Fuel;
            record.Health = body.Record.Health;
            foreach (Vehicle.Seat seat in body.Seats) body.AssignSeat(seat.Index, 0, null);
            body.QueueFree();
            GD.Print($"[vehicles] {id} ({record.SpecId}) freed (outside player proximity)");
        }
    }
}
