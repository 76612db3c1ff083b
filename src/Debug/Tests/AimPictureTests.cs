using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Items;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// What the player sees once the gun comes up, measured from models
/// rather than described from them.
///
/// Each gun is held where it is ADS, and `AimPicture.Measure` gives the
/// fraction of the screen whose nearest thing is the gun. Those numbers
/// have to stay small. The eye check makes sure the eye sits behind
/// the sight and not below the sight line. The lift check keeps the
/// correction for raised open sights small and keeps the front sight
/// on the middle of the view.
/// </summary>
public static class AimPictureTests
{
    const float BaseFov = 85f;
    /// <summary>
    /// 16:9.
    /// </summary>
    const float Aspect = 1.7777778f;

    sealed record Case(
        string Name,
        FirearmSpec Gun,
        AimPicture.Coverage Seen,
        Vector3 Eye,
        Vector3 Sight);

    static List<Case> _cases;

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("aimed, no gun covers the screen above its sight line", NothingAboveTheLine);
        suite.Test("aimed, every gun leaves most of the screen to the target", GunLeavesTheView);
        suite.Test("aimed, the eye lines up behind the sight, never inside the gun", EyeBehindTheSight);
        suite.Test("a lifted eye tips the gun so its front sight stays on the line of fire", LiftKeepsFrontSightCentred);
    }

    /// <summary>
    /// Every model once, measured once. Loading a model per assertion is
    /// the expensive way to get a number, and the numbers matter to
    /// several checks. Each gun is measured bare and with every optic
    /// and muzzle device that fits it; an optic with an overlay is
    /// hidden, since the overlay is what the shooter looks through.
    /// </summary>
    static IReadOnlyList<Case> Cases()
    {
        // The list is built on the first call and never reset, so the database reload and model
        // loads happen once per run.
        if (_cases is not null) return _cases;

        // Measure the library as it ships.
        ItemDatabase.Reload();

        _cases = new List<Case>();
        var guns = ItemDatabase.All
            .Where(d => d.Firearm is not null)
            .OrderBy(d => d.Id);

        foreach (var def in guns)
        {
            if (string.IsNullOrEmpty(def.ModelPath)
                || !ResourceLoader.Exists(def.ModelPath)) continue;

            // The bare gun, then every fitting the library ships.
            var plates = new List<string> { string.Empty };
            if (def.Firearm.Slots.Contains("optic"))
                plates.AddRange(ItemDatabase.All
                    .Where(o => o.Attachment is { Slot: "optic" } a && a.FitsOn(def))
                    .Select(o => $"optic={o.Id}"));
            if (def.Firearm.Slots.Contains("muzzle"))
                plates.AddRange(ItemDatabase.All
                    .Where(o => o.Attachment is { Slot: "muzzle" } a && a.FitsOn(def))
                    .Select(o => $"muzzle={o.Id}"));

            foreach (var plate in plates)
            {
                var stack = new ItemStack(def.Id, 1, 1f, -1, FireMode.Single, plate);
                var gun = stack.Firearm;
                // This check comes before the model load, so bows cost nothing.
                if (gun.Draws) continue; // a bow has no sights to aim down

                // Reuse shares one loaded scene across every fitting of this gun. Instantiate
                // still gives each plate its own node, so fitted modules never carry over.
                var node = ResourceLoader.Load<PackedScene>(def.ModelPath,
                    cacheMode: ResourceLoader.CacheMode.Reuse).Instantiate<Node3D>();
                try
                {
                    WeaponModules.Fit(node, stack.Mods);
                    if (gun.Sight.HasOverlay && WeaponModules.In(node, "optic") is { } optic)
                        optic.Visible = false;

                    var hold = GunHold.For(gun);
                    var sight = AimPicture.SightPoint(node, hold);
                    var tilt = AimPicture.Tilt(node, sight, gun.Sight.EyeLift);
                    // The eye depends on the tilt, so the sight point, then the tilt, then the eye
                    // must be worked out in that order.
                    var eye = AimPicture.Eye(sight, AimPicture.EyeRelief(gun, hold), gun.Sight.EyeLift, tilt);

                    // The eye's vertical field at the sight's zoom.
                    var zoom = Mathf.Tan(Mathf.DegToRad(BaseFov) * 0.5f) / gun.Sight.Zoom;
                    // The zoom divides the tangent of the half angle, not the angle. At 85° and
                    // zoom 2, tan 42.5° ≈ 0.916 halves to 0.458, giving a field of about 49°
                    // rather than 42.5°.
                    var fov = Mathf.RadToDeg(2f * Mathf.Atan(zoom));
                    // A clip that isn't positive falls back to 15 mm.
                    var clip = gun.Sight.Clip > 0f ? gun.Sight.Clip : 0.015f;

                    var coverage = AimPicture.Measure(node, eye, tilt, fov, Aspect, clip, 108);

                    // "optic=scope" becomes "rifle+scope"; the empty plate keeps the bare id.
                    var name = plate.Length == 0 ? def.Id : $"{def.Id}+{plate[(plate.IndexOf('=') + 1)..]}";
                    _cases.Add(new Case(name, gun, coverage, eye, sight));
                    GD.Print($"[aimpicture] {name,-28} {gun.Sight.Kind,-6} " +
                             $"relief {AimPicture.EyeRelief(gun, hold):0.000} m, " +
                             $"lift {gun.Sight.EyeLift:0.000} m, " +
                             $"tilt {Mathf.RadToDeg(tilt):0.0} deg: {coverage}");
                }
                finally { node.Free(); }
            }
        }
        return _cases;
    }

    /// <summary>
    /// Above the sight line the view belongs to the world, not the gun.
    /// A gun with sights must also leave the aim point's surroundings
    /// almost clear.
    /// </summary>
    static void NothingAboveTheLine()
    {
        foreach (var (name, gun, seen, _, _) in Cases())
        {
            // Irons get more room above the line than the other sights.
            var limit = gun.Sight.Kind == SightKind.Irons ? 0.06f : 0.02f;
            SelfTest.Assert.True(seen.AboveLine < limit,
                $"{name}: the gun covers {seen.AboveLine:P1} of the view above the sight line");

            // Every gun has sights: a gun with no sight block aims on its irons.
            SelfTest.Assert.True(seen.Centre < 0.05f,
                    $"{name}: the gun covers {seen.Centre:P0} of the aim point's surroundings");
        }
    }

    /// <summary>
    /// And it leaves most of the screen to whatever is being aimed at.
    /// Not "nothing", because the sights stay in front of the shooter's
    /// eyes.
    /// </summary>
    static void GunLeavesTheView()
    {
        foreach (var (name, gun, seen, _, _) in Cases())
        {
            // A sight with an overlay is measured through the overlay
            // instead, so only the others are held to this budget.
            if (!gun.Sight.HasOverlay)
                SelfTest.Assert.True(seen.Total < 0.15f,
                    $"{name}: the gun covers {seen.Total:P0} of the screen aimed");
        }
    }

    /// <summary>
    /// Every gun and optic is measured, and in each the eye sits behind
    /// the sight and not below the sight line.
    /// </summary>
    static void EyeBehindTheSight()
    {
        // Guns without a loadable model are skipped silently, so this floor keeps an empty or
        // broken library from passing every loop with nothing to check. The second Cases() call
        // returns the cached list.
        SelfTest.Assert.True(Cases().Count >= 8, $"expected every gun and optic, measured {Cases().Count}");
        foreach (var (name, gun, seen, eye, sight) in Cases())
        {
            // In the model's frame these checks take +Y toward the muzzle and -X as up. The 1e-3
            // slack is a millimetre, since the relief printed above is in metres.
            SelfTest.Assert.True(eye.Y < sight.Y, $"{name}: the eye must be behind the sight");
            SelfTest.Assert.True(eye.X <= sight.X + 1e-3f, $"{name}: the eye must not sit below the sight line");
        }
    }

    /// <summary>
    /// Open sights that rise above the receiver (`EyeLift`) lift the
    /// shooter's eye, so `Tilt` tips the gun up a little. The correction
    /// has to stay small, and the front sight has to stay on the middle
    /// of the view.
    /// </summary>
    static void LiftKeepsFrontSightCentred()
    {
        // One of each kind of raised open sight.
        var guns = new[] { "shotgun", "crossbow", "tika3x" };

        foreach (var id in guns)
        {
            // No plate, so this is the bare gun.
            var gun = new ItemStack(id).Firearm;
            SelfTest.Assert.True(gun.Sight.EyeLift > 0f,
                $"{id}: its open sights lift the eye over the receiver");

            // Ignore loads a fresh copy of the scene, separate from the one the cached cases used.
            var node = ResourceLoader.Load<PackedScene>(
                ItemDatabase.Get(id).ModelPath, cacheMode: ResourceLoader.CacheMode.Ignore).Instantiate<Node3D>();
            try
            {
                var hold     = GunHold.For(gun);
                var sight    = AimPicture.SightPoint(node, hold);
                var tilt     = AimPicture.Tilt(node, sight, gun.Sight.EyeLift);
                // Tilt is in radians; zero fails, so a lifted sight must actually tip the gun.
                SelfTest.Assert.True(tilt > 0f && tilt < Mathf.DegToRad(3f),
                    $"{id}: tipped up {Mathf.RadToDeg(tilt):0.0} deg, a small correction");

                var eye      = AimPicture.Eye(sight, AimPicture.EyeRelief(gun, hold), gun.Sight.EyeLift, tilt);
                var muzzle   = AimPicture.FrameOf(node, WeaponModules.Muzzle(node)).Origin;

                // The front sight is taken as the rear sight point at the
                // muzzle's height. Seen from the eye it has to land on the
                // middle of the view.
                var frontSight = new Vector3(sight.X, muzzle.Y, sight.Z);
                var (viewAxis, viewUp) = AimPicture.ViewAxes(tilt);
                var toFront    = frontSight - eye;
                // The up component over the forward component is the tangent of the angle off
                // centre. A tolerance of 5e-4 is about 0.03°.
                SelfTest.Assert.Near(0f, toFront.Dot(viewUp) / toFront.Dot(viewAxis), 5e-4f,
                    $"{id}: the front sight sits on the middle of the view");
            }
            finally
            {
                node.Free();
            }
        }
    }
}
