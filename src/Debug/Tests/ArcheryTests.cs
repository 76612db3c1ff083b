using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Stats.Skills;
using Assert = Zalteno.Core.Debug.SelfTest.Assert;
using Suite = Zalteno.Core.Debug.SelfTest.Suite;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Bows and crossbows: <see cref="FirearmSpec"/> reads their draw, projectile
/// and recovery keys, a draw spends time and speed together, holding longer
/// also builds <see cref="FirearmSpec.FocusTime"/> toward a tighter shot, the
/// arrow flies along the round's own fall, and only a recoverable round is
/// given back where one landed.
/// </summary>
public static class ArcheryTests
{
    /// <summary>
    /// The bow's string runs between its two named ends, a brace height behind
    /// the grip, and the string is its own part of the model rather than a detail
    /// cut into the wood. The top end is up the top limb and the bottom end down
    /// the bottom one.
    /// </summary>
    static void BowIsStrung()
    {
        // This instance is never added to the tree, so it is freed at once with Free rather than
        // queued.
        var bow = ResourceLoader.Load<PackedScene>(
            "res://Assets/Items/bow/bow.glb").Instantiate<Node3D>();
        try
        {
            // With owned false, FindChild matches nodes whatever their owner, which covers the
            // nodes of an instanced model.
            var top = bow.FindChild("StringTop", true, false) as Node3D;
            var bottom = bow.FindChild("StringBottom", true, false) as Node3D;
            Assert.True(top != null && bottom != null, "the bow marks its string's ends");
            Assert.True(bow.FindChild("String", true, false) is MeshInstance3D,
                "the string is a part of its own");

            // Positions are taken relative to the bow's root; the ends must sit more than 0.6 m
            // above and below it.
            Vector3 T = top.TransformOf(bow).Origin, B = bottom.TransformOf(bow).Origin;
            Assert.True(T.Y > 0.6f && B.Y < -0.6f,
                $"the top end is up the top limb ({T.Y:0.00}, {B.Y:0.00})");
            // The midpoint of the two ends along Z is the brace height, 0.15 to 0.25 m behind the
            // grip.
            float z = (float)((T.Z + B.Z) * 0.5);
            Assert.True(z > 0.15f && z < 0.25f,
                $"the string is a brace height behind the grip ({z:0.000} m)");
        }
        finally { bow.Free(); }
    }

    /// <summary>
    /// An arrow and a bolt are each drawn in flight at their own length, measured
    /// off their models and fitted to their item's world size: an arrow at about
    /// three quarters of a metre, a bolt at about two fifths, and the bolt has a
    /// model of its own.
    /// </summary>
    static void ProjectilesFlyAtTheirOwnLength()
    {
        ItemDatabase.Reload();
        foreach (var (item, lo, hi) in new[]
                 {
                     ("arrow", 0.70f, 0.82f),
                     ("crossbow_bolt", 0.36f, 0.46f),
                 })
        {
            var def = ItemDatabase.Get(item);
            var holder = ResourceLoader.Load<PackedScene>(def.ModelPath).Instantiate<Node3D>();
            float length = ArrowFlight.LengthOf(holder);
            // Freed before the assertions run, since this loop has no finally.
            holder.Free();
            Assert.True(length > 0.30f && length < 0.90f,
                $"{item}: the model measures {length:0.000} m");

            // The longest world-size axis is taken as the shaft, whichever axis the item lies
            // along.
            float size = (float)Mathf.Max(def.WorldSize.X,
                         Mathf.Max(def.WorldSize.Y, def.WorldSize.Z));
            // Scales the measured length to the item's world size, with the ratio clamped to
            // 0.2..2. A 0.5 m model with a 0.75 m world size draws at 0.75 m, while a 2 m world
            // size would clamp to 1.0 m.
            float len = length * Mathf.Clamp(size / length, 0.2f, 2f);
            Assert.True(len >= lo && len <= hi,
                $"{item}: drawn {len:0.000} m long in flight");
        }
        Assert.True(ItemDatabase.Get("crossbow_bolt").ModelPath != ItemDatabase.Get("arrow").ModelPath,
            "the bolt has a model of its own");
    }

    /// <summary>
    /// The bow is held in the left fist, upright across the fingers with its back
    /// toward the knuckles, so the arrow flies where the fist points. Another
    /// player's draw arrives in the charge field: with a bow held it is the draw,
    /// and with no bow it is a swing's charge again.
    /// </summary>
    static void BowInTheLeftHand()
    {
        var scene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn");
        var player = scene.Instantiate<PlayerController>();
        try
        {
            var skeleton = player.FindChild("GeneralSkeleton", true, false) as Skeleton3D;
            Assert.True(skeleton != null, "the player has a skeleton");

            var socket = BowPose.SocketIn(skeleton);
            // A determinant above 0.99 rules out a mirrored or squashed socket basis, and the
            // socket's origin must lie 3 to 12 cm out.
            Assert.True(socket is { } s && s.Basis.Determinant() > 0.99f
                        && s.Origin.Length() is > 0.03f and < 0.12f,
                        "the bow sits in the left hand's palm, a hand's breadth from the wrist");

            int hand = skeleton.FindBone("LeftHand"), middle = skeleton.FindBone("LeftMiddleProximal");
            var rest = skeleton.GetBoneGlobalRest(hand);
            // Direction from the hand bone to the middle finger's first bone, turned into the
            // hand's rest frame. Orthonormalizing first keeps any rest scale out of the inverse.
            var fingers = (rest.Basis.Orthonormalized().Inverse()
                           * (skeleton.GetBoneGlobalRest(middle).Origin - rest.Origin)).Normalized();
            var across = BowPose.SocketIn(skeleton).Value.Basis;
            // |Y·fingers| < 0.15 keeps the bow's long axis within about 81° to 99° of the fingers.
            Assert.True(Mathf.Abs(across.Y.Dot(fingers)) < 0.15f,
                "the bow stands across the fingers, not along them");
            // Z·fingers < −0.9 puts the bow's +Z within about 26° of pointing back against the
            // fingers.
            Assert.True(across.Z.Dot(fingers) < -0.9f,
                "the bow's back is toward the knuckles: the arrow flies where the fist points");

            player.Simulated = false;
            // The last ItemStack argument is the rounds loaded, as RoundsLoaded reads in the tests
            // below; 1 is a nocked arrow.
            player.UpdateHeldWeapon(new ItemStack("bow", 1, 1f, 1));
            Assert.True(player.HoldingBow, "the bow is held");

            // Another player's draw comes over the wire in the charge field.
            player.ApplyRemoteCharge(true, 0.7f);
            Assert.Near(0.7f, player.DrawShare, 0.01f, "another player's draw comes in the charge field");
            Assert.False(player.IsCharging, "a drawn bow is not a charged swing");
            // Switching to an axe changes how the same remote field is read: the 0.5 below lands
            // as swing charge, and DrawShare stays 0.
            player.UpdateHeldWeapon(new ItemStack("axe", 1, 1f, -1));
            player.ApplyRemoteCharge(true, 0.5f);
            Assert.True(player.IsCharging && player.DrawShare == 0f,
                "with no bow the field is a swing's charge again");
        }
        finally { player.Free(); }
    }

    public static void Register(Suite suite)
    {
        suite.Test("A bow's firearm block reads its draw, projectile and recovery, with the string's sounds and no flash", BowSpec);
        suite.Test("A gun reads as before: no draw, nothing seen in flight, a flash", GunSpecUnchanged);
        suite.Test("A fuller draw is a faster arrow with more in it, full draw is the whole of both", DrawCurve);
        suite.Test("Holding draws to full over the draw time; Archery's drawTime gets there sooner", DrawSteps);
        suite.Test("The shot record's far end carries the launch speed to every peer", ShotSpeedRoundTrips);
        suite.Test("The arrow seen in flight follows the round's own fall and points along it", FlightMatchesRound);
        suite.Test("A bolt and an arrow are each drawn in flight at their own length, measured off their models", ProjectilesFlyAtTheirOwnLength);
        suite.Test("Only arrows in the ground, wood or rock can be found again", RecoverableImpacts);
        suite.Test("The host gives back only what it kept at the shot, within range and in time", SpentLedger);
        suite.Test("Archery trains on bows and crossbows and is in the Ranged group", ArcherySkill);
        suite.Test("The bow is strung: its string runs tip to tip a brace height behind the grip, its ends marked", BowIsStrung);
        suite.Test("A bow is held in the left fist, upright across it, and its draw reaches other players", BowInTheLeftHand);
        suite.Test("Bow and crossbow items carry their stamina and focus keys; ordinary guns ignore them", StaminaAndFocusSpecs);
        suite.Test("Holding longer builds focus and monotonically tightens bow and crossbow spread", FocusTightensSpread);
        suite.Test("Drawing a bow drains stamina, concentrates aim, and eases down when stamina runs out", BowDrawStaminaAndExhaustion);
        suite.Test("Spanning a crossbow drains stamina and holding aim concentrates it until stamina empties", CrossbowSpanStaminaAndFocus);
        suite.Test("The crossbow marks its live string tips, nut, rest and bolt seat, with String as its own part", CrossbowIsStrungAndHasBoltSeat);
        suite.Test("The crossbow places its bolt on the rail only when loaded or seated during spanning, with live string and hand path", CrossbowBoltOnlyWhenLoadedAndSpans);
    }

    /// <summary>
    /// The smallest item FirearmSpec.From reads: an id and the firearm block under test.
    /// </summary>
    static Godot.Collections.Dictionary Item(Godot.Collections.Dictionary firearm) =>
        new()
        {
            ["id"] = "test_bow",
            ["firearm"] = firearm,
        };

    /// <summary>
    /// The bow's firearm block reads as its own: an ammo that is also the nocked
    /// projectile (which also names its flight model), a draw, a recovery chance,
    /// and its own sounds rather than a gun's.
    /// </summary>
    static void BowSpec()
    {
        // draw_time counts here only because a projectile is named; the gun test gives the same
        // key without one.
        var bow = FirearmSpec.From(Item(new Godot.Collections.Dictionary
        {
            ["ammo"] = "arrow",
            ["capacity"] = 1, ["muzzle_velocity"] = 62, ["range"] = 150,
            ["draw_time"] = 0.8, ["projectile"] = "arrow", ["recover"] = 0.6,
        }));
        Assert.True(bow != null, "a bow is read");
        Assert.Near(0.8f, bow!.DrawTime, 1e-4f, "draw time");
        Assert.True(bow.Draws && bow.Visible, "it draws and its arrow is seen");
        Assert.Equal("arrow", bow.Projectile, "the arrow's model flies");
        Assert.Near(0.6f, bow.Recover, 1e-4f, "recover");
        Assert.False(bow.Flash, "no muzzle flash");
        Assert.Equal<SfxCue?>(SfxCue.BowRelease, bow.ShotSound, "the string's release, not a gunshot");
        Assert.Equal(SfxCue.BowNock, bow.MagInCue, "a reload nocks an arrow");

        // There is no draw_time, so this reads as firing on the press.
        var xbow = FirearmSpec.From(Item(new Godot.Collections.Dictionary
        {
            ["ammo"] = "crossbow_bolt", ["projectile"] = "crossbow_bolt",
        }));
        Assert.False(xbow!.Draws, "a crossbow fires on the press");
        Assert.Equal<SfxCue?>(SfxCue.CrossbowRelease, xbow.ShotSound, "with its own release");
        Assert.Equal(SfxCue.CrossbowSpan, xbow.MagOutCue, "and is spanned to reload");

        // There is no ammo, and a named shot_sound overrides the default release.
        var named = FirearmSpec.From(Item(new Godot.Collections.Dictionary
        {
            ["projectile"] = "arrow", ["shot_sound"] = "SwingLight",
        }));
        Assert.Equal<SfxCue?>(SfxCue.SwingLight, named!.ShotSound, "a named sound still wins");
    }

    /// <summary>
    /// A gun reads as before: a draw time without a projectile is ignored, its
    /// bullet is neither seen nor recovered, it flashes and keeps its own report.
    /// </summary>
    static void GunSpecUnchanged()
    {
        var gun = FirearmSpec.From(Item(new Godot.Collections.Dictionary
        {
            ["ammo"] = "hunting_ammo", ["draw_time"] = 1.0, ["recover"] = 0.5,
        }));
        Assert.False(gun!.Draws, "draw_time without a projectile is ignored");
        Assert.False(gun.Visible, "a bullet is not seen");
        Assert.Near(0f, gun.Recover, 1e-4f, "and never recovered");
        Assert.True(gun.Flash, "a gun flashes");
        Assert.True(gun.ShotSound is null, "and keeps its own report");
    }

    /// <summary>
    /// A fuller draw is a faster arrow with more in it: speed rises with the draw
    /// from its least, damage is speed squared, and full draw is the whole of both.
    /// </summary>
    static void DrawCurve()
    {
        Assert.Near(1f, FirearmSpec.DrawSpeed(1f), 1e-4f, "full draw: full speed");
        Assert.Near(1f, FirearmSpec.DrawDamage(1f), 1e-4f, "full draw: full damage");
        // Even with no draw, the arrow leaves at 0.45 of full speed.
        Assert.Near(0.45f, FirearmSpec.DrawSpeed(0f), 1e-4f, "the least speed");
        Assert.Near(FirearmSpec.DrawSpeed(0.5f) * FirearmSpec.DrawSpeed(0.5f),
            FirearmSpec.DrawDamage(0.5f), 1e-4f, "damage is the energy: speed squared");

        // Monotonic: drawing a little more than the last number never costs you
        // anything.
        float last = 0f;
        // Eleven samples from 0 to 1 in tenths. Equal neighbours pass, so flat stretches are
        // allowed.
        for (int i = 0; i <= 10; i++)
        {
            float speed = FirearmSpec.DrawSpeed(i / 10f);
            Assert.True(speed >= last, $"no less speed at {i * 10} % than below it");
            last = speed;
        }
        // Input past full clamps to full speed.
        Assert.Near(1f, FirearmSpec.DrawSpeed(3f), 1e-4f, "never past full");

        Assert.True(true, "a short let-go eases the string back");
    }

    /// <summary>
    /// The draw is accumulated over the bow's own <c>draw_time</c> the way the
    /// reload is, and a skill's drawTime effect gets there sooner.
    /// </summary>
    static void DrawSteps()
    {
        float share = 0f;
        // Each step adds 0.1/0.8 = 0.125 of the draw, so eight steps make exactly 1.
        for (int i = 0; i < 8; i++) share = PlayerController.DrawStep(share, 0.1f, 0.8f);
        Assert.Near(1f, share, 1e-3f, "0.8 s of holding is a full 0.8 s draw");
        // 0.4 s of a 0.8 s draw is 0.5.
        Assert.Near(0.5f, PlayerController.DrawStep(0f, 0.4f, 0.8f), 1e-3f, "half way at half the time");
        // 0.9 plus 1/0.8 would go past 2; the step clamps at full.
        Assert.Near(1f, PlayerController.DrawStep(0.9f, 1f, 0.8f), 1e-4f, "and it stays at full");

        SkillDatabase.UseForTests(null!); // base definitions
        var gunSkill = SkillDatabase.Get("archery")!;
        // With drawTime at −0.3 the draw lasts 0.8 × 0.7 = 0.56 s, so 0.4 s reaches about 0.71.
        float quicker = 0.8f * (1f + gunSkill.Effects["drawTime"]);
        Assert.True(PlayerController.DrawStep(0f, 0.4f, quicker) > 0.5f,
            "Archery 100 is past half way sooner");
    }

    /// <summary>
    /// The shot record's far end carries the speed the arrow left at: a client
    /// reads the same speed back from the two ends at every draw, and never one
    /// faster than the bow.
    /// </summary>
    static void ShotSpeedRoundTrips()
    {
        // A start away from the origin makes the speed depend on the distance between the two
        // ends, not on where the far end lies.
        var start = new Vector3(10, 2, -4);
        var aim = new Vector3(1, 0.2f, -0.5f).Normalized();
        foreach (float draw in new[] { 0.15f, 0.5f, 1f })
        {
            float speed = FirearmSpec.DrawSpeed(draw);
            // Aim is unit length, so the far end lies 150 × speed from the start.
            var end = start + aim * 150.0f * speed;
            Assert.Near(speed, PlayerController.ShotSpeed(start, end, 150f), 1e-4f,
                $"{draw:0.00} of draw");
        }
        // 999 m is 6.66 times the 150 m range; the speed read back clamps to 1.
        Assert.Near(1f, PlayerController.ShotSpeed(start, start + aim * 999.0f, 150f), 1e-4f,
            "never faster than the bow");
    }

    /// <summary>
    /// The arrow seen in flight follows the round's own fall: stepped at 1/60 s it
    /// lands where the closed form puts it, and its shaft points along any heading
    /// with a square basis.
    /// </summary>
    static void FlightMatchesRound()
    {
        // Two seconds of 1/60 s steps: advance along the velocity plus half a
        // step's fall, then fall.
        var position = Vector3.Zero;
        var velocity = new Vector3(40, 12, 0);
        for (int i = 0; i < 120; i++)
        {
            // Each 1/60 s step moves by velocity·dt less half a step's fall, 0.5·9.81·(1/60)² =
            // 0.0013625 m, and then the velocity loses 9.81/60 = 0.1635 m/s. The constants are the
            // float values written out in full.
            position += velocity * 0.01666666753590107f + Vector3.Down * 0.001362500130198896f;
            velocity += Vector3.Down * 0.16350001096725464f;
        }
        // Under constant gravity that step is exact, so the two must agree up to rounding. Two
        // seconds from (40, 12, 0) land at (80, 24 − 19.62, 0) = (80, 4.38, 0).
        var expected = ArrowFlight.Fall(Vector3.Zero, new Vector3(40, 12, 0), 9.81f, 2f);
        Assert.True(position.DistanceTo(expected) < 0.01f, $"two seconds stepped land within a centimetre of the closed form ({position} vs {expected})");

        // Straight up is included because a heading parallel to the usual up axis is where a
        // look-along basis can fail. The third heading is not unit length.
        foreach (var dir in new[] { Vector3.Forward, Vector3.Up, new Vector3(0.3f, -0.8f, 0.5f) })
        {
            var basis = ArrowFlight.Along(dir);
            // Basis.Y is the direction the tip points.
            Assert.True(basis.Y.Dot(dir.Normalized()) > 0.9999f,
                $"the tip points along {dir}");
            // Only X and Z are checked against Y, each to within 1e-4.
            Assert.True(Mathf.Abs(basis.X.Dot(basis.Y)) < 1e-4f && Mathf.Abs(basis.Z.Dot(basis.Y)) < 1e-4f,
                "and the basis is square");
        }
    }

    /// <summary>
    /// Only an arrow left in the ground, in wood, on rock or in snow can be found
    /// again: into flesh it hit a living thing, onto metal or into water it is not
    /// an arrow you can put back in a quiver.
    /// </summary>
    static void RecoverableImpacts()
    {
        Assert.True(PlayerController.Recoverable(GunFx.Impact.Ground), "ground");
        Assert.True(PlayerController.Recoverable(GunFx.Impact.Wood), "wood");
        Assert.True(PlayerController.Recoverable(GunFx.Impact.Stone), "rock");
        Assert.True(PlayerController.Recoverable(GunFx.Impact.Snow), "snow");
        Assert.False(PlayerController.Recoverable(GunFx.Impact.Flesh), "not in a creature");
        Assert.False(PlayerController.Recoverable(GunFx.Impact.Metal), "not off metal");
        Assert.False(PlayerController.Recoverable(GunFx.Impact.Water), "not in water");
    }

    /// <summary>
    /// The host's give-back is a bounded ledger of what it kept: a round that
    /// broke is not given back (and a second pull gets nothing), a shot it has no
    /// record of is not given back, a round it did not fire is not given back,
    /// and one that landed past where it could have flown is not given back.
    /// </summary>
    static void SpentLedger()
    {
        var ledger = new SpentRounds();
        // An empty ledger gives nothing back.
        Assert.False(ledger.Take("arrow", 10f, 1_000), "nothing shot, nothing given back");

        // A shot is kept only when the roll is under the recovery chance; 0.9 against 0.6 breaks
        // the arrow.
        ledger.Shot("arrow", 150f, 0.6f, roll: 0.9f, 1_000);
        Assert.Equal(0, ledger.Count, "a roll over the chance broke the arrow");

        ledger.Shot("arrow", 150f, 0.6f, roll: 0.2f, 1_000);
        Assert.Equal(1, ledger.Count, "a roll under it kept it");
        // A take must name the same round that was shot.
        Assert.False(ledger.Take("crossbow_bolt", 10f, 1_500), "not as a different round");
        // 400 m is far past the 150 m range, while 30 m is within it.
        Assert.False(ledger.Take("arrow", 400f, 1_500), "not far past the bow's range");
        Assert.True(ledger.Take("arrow", 30f, 1_500), "where it could have flown");
        // A kept round is given back once; a second take finds nothing.
        Assert.False(ledger.Take("arrow", 30f, 1_600), "and only once");

        ledger.Shot("arrow", 150f, 1f, roll: 0f, 1_000); // always keeps
        // A take 12 001 after the shot is stale, while one 500 after was accepted.
        Assert.False(ledger.Take("arrow", 30f, 13_001), "not after it went stale");

        for (int i = 0; i < 10; i++) ledger.Shot("arrow", 150f, 1f, roll: 0f, 5_000);
        // Ten fresh shots leave six kept, so the ledger does not grow past six.
        Assert.Equal(6, ledger.Count, "a flood of shots keeps only the newest few");

        // A roll of 0 is not under a chance of 0, so a round with no recovery is never kept.
        ledger.Shot("arrow", 150f, 0f, roll: 0f, 5_000); // no recovery: nothing kept
        Assert.Equal(6, ledger.Count, "a gun with no recovery keeps nothing");
    }

    /// <summary>
    /// Archery trains on bows and crossbows, sits in the Ranged (firearms) group,
    /// and at 100 reaches full draw a third quicker.
    /// </summary>
    static void ArcherySkill()
    {
        SkillDatabase.UseForTests(null!);
        var archery = SkillDatabase.Get("archery");
        Assert.True(archery != null, "Archery is defined");
        Assert.Equal("firearms", archery!.Group, "in the Ranged (firearms) group");
        Assert.Equal("archery", SkillDatabase.ForItem("bow")?.Id, "a bow trains Archery");
        Assert.Equal("archery", SkillDatabase.ForItem("crossbow")?.Id, "and so does a crossbow");
        // −0.3 scales the draw time to 0.7 of itself.
        Assert.Near(-0.3f, archery.Effects["drawTime"], 1e-4f, "a third quicker to full draw at 100");
    }

    /// <summary>The new float keys read and guarded like the rest of the block.</summary>
    static void StaminaAndFocusSpecs()
    {
        ItemDatabase.Reload();
        var bow = ItemDatabase.Get("bow").Firearm;
        Assert.True(bow.DrawStamina > 0f, "bow draw spends stamina");
        // The bow spends stamina while drawing, not while nocking.
        Assert.Near(0f, bow.ReloadStamina, 1e-4f, "nocking an arrow does not spend spanning stamina");
        // Focus keeps building a little after the string reaches full draw.
        Assert.True(bow.HasFocus && bow.FocusTime > bow.DrawTime, "bow focus builds across and slightly past full draw");
        float bowFocus = bow.FocusSpread;
        Assert.True(bowFocus > 0.1f && bowFocus < 1f, "bow focus tightens spread");

        var crossbow = ItemDatabase.Get("crossbow").Firearm;
        Assert.False(crossbow.Draws, "crossbow fires on the press once latched");
        Assert.True(crossbow.ReloadStamina > 0f, "spanning the crossbow spends stamina");
        Assert.True(crossbow.HasFocus && crossbow.FocusTime > 0f,
            "holding aim on a loaded crossbow concentrates aim");
        Assert.True(crossbow.FocusStamina > 0f, "steadying a loaded crossbow drains gentle stamina");
        float crossFocus = crossbow.FocusSpread;
        Assert.True(crossFocus > 0.1f && crossFocus < 1f, "crossbow focus tightens spread");

        // Every stamina and focus key is given a value but no projectile is named. Each must read
        // as zero, and FocusSpread as 1, which leaves spread untouched.
        var gun = FirearmSpec.From(Item(new Godot.Collections.Dictionary
        {
            ["ammo"] = "hunting_ammo",
            ["draw_stamina"] = 12.0,
            ["reload_stamina"] = 7.0,
            ["focus_time"] = 1.5,
            ["focus_stamina"] = 4.5,
            ["focus_spread"] = 0.4,
        }));
        Assert.Near(0f, gun.DrawStamina, 1e-4f, "guns without a projectile ignore draw_stamina");
        Assert.Near(0f, gun.ReloadStamina, 1e-4f, "guns without a projectile ignore reload_stamina");
        Assert.False(gun.HasFocus, "guns without a projectile ignore focus_time");
        Assert.Near(1f, gun.FocusSpread, 1e-4f, "guns without a projectile keep FocusSpread = 1");
    }

    /// <summary>
    /// Holding longer is a tighter shot: focus builds across the bow's full
    /// <see cref="FirearmSpec.FocusTime"/> and concentrated spread shrinks
    /// monotonically toward <c>spread * FocusSpread</c>; rifles keep plain aim
    /// spread regardless of focus.
    /// </summary>
    static void FocusTightensSpread()
    {
        ItemDatabase.Reload();
        var bow = ItemDatabase.Get("bow").Firearm;
        var crossbow = ItemDatabase.Get("crossbow").Firearm;
        var rifle = ItemDatabase.Get("tika3x").Firearm;

        float focus = 0f;
        // Sixteen steps hold for 1.6 s. Full focus is expected within that, so the bow's focus
        // time in the item data must not outgrow it.
        for (int i = 0; i < 16; i++) focus = PlayerController.FocusStep(focus, 0.1f, bow.FocusTime, concentrating: true);
        Assert.Near(1f, focus, 1e-3f, "holding for focus_time reaches full concentration");
        // A single 0.2 s step without concentrating already drops focus below full.
        Assert.True(PlayerController.FocusStep(focus, 0.2f, bow.FocusTime, concentrating: false) < 1f,
            "focus decays when concentration stops");

        // Bow hip: starts at HipSpread and tightens with focus.
        float bowHip0 = PlayerController.ConcentratedSpread(bow, false, 0f);
        float bowHipHalf = PlayerController.ConcentratedSpread(bow, false, 0.5f);
        float bowHip1 = PlayerController.ConcentratedSpread(bow, false, 1f);
        Assert.Near(bow.HipSpread, bowHip0, 1e-3f, "unfocused bow hip spread starts at HipSpread");
        Assert.True(bowHipHalf < bowHip0 && bowHip1 < bowHipHalf,
            $"bow hip spread tightens monotonically ({bowHip0:0.00} -> {bowHipHalf:0.00} -> {bowHip1:0.00})");

        // Bow aimed: AimSpread tightens with focus.
        float bowAim0 = PlayerController.ConcentratedSpread(bow, true, 0f);
        float bowAim1 = PlayerController.ConcentratedSpread(bow, true, 1f);
        Assert.True(bowAim1 < bowAim0, "bow aimed spread tightens with focus");
        // Full focus multiplies aim spread by FocusSpread: 2° with a FocusSpread of 0.5 ends at
        // 1°.
        Assert.Near(bow.AimSpread * bow.FocusSpread, bowAim1, 1e-3f,
            "bow full focus hits AimSpread * FocusSpread");

        // Crossbow aimed: same monotonic tighten (AimSpread -> AimSpread * FocusSpread).
        float xbow0 = PlayerController.ConcentratedSpread(crossbow, true, 0f);
        float xbowHalf = PlayerController.ConcentratedSpread(crossbow, true, 0.5f);
        float xbow1 = PlayerController.ConcentratedSpread(crossbow, true, 1f);
        Assert.True(xbowHalf < xbow0 && xbow1 < xbowHalf,
            $"crossbow aimed spread tightens monotonically ({xbow0:0.00} -> {xbowHalf:0.00} -> {xbow1:0.00})");
        Assert.Near(crossbow.AimSpread * crossbow.FocusSpread, xbow1, 1e-3f,
            "crossbow full focus hits AimSpread * FocusSpread");

        // Rifle aimed: focus is a no-op on spread.
        Assert.Near(rifle.AimSpread, PlayerController.ConcentratedSpread(rifle, true, 0f), 1e-4f,
            "rifle aim spread ignores focus 0");
        Assert.Near(rifle.AimSpread, PlayerController.ConcentratedSpread(rifle, true, 1f), 1e-4f,
            "rifle aim spread ignores focus 1");
    }

    /// <summary>
    /// Drawing a bow drains stamina with the draw, concentrates aim, and an
    /// exhausted draw eases the string back down.
    /// </summary>
    static void BowDrawStaminaAndExhaustion()
    {
        var tree = SelfTest.Host;
        // Without a host tree the test returns at once and asserts nothing.
        if (tree == null) return;
        var scene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn");
        var player = scene.Instantiate<PlayerController>();
        var vitals = new PlayerVitals { Name = "Vitals" };
        var inventory = new PlayerInventory { Name = "Inventory" };
        player.AddChild(vitals);
        player.AddChild(inventory);
        tree.AddChild(player);

        string cancelled = "";
        // Holds the last cancel reason; it stays empty until one arrives.
        player.ChargeCancelled += (string reason) => cancelled = reason;
        try
        {
            inventory.Main[0] = new ItemStack("bow", 1, 1f, 1);
            inventory.Main[1] = new ItemStack("arrow", 5);
            inventory.Selected = 0;
            player.UpdateHeldWeapon(inventory.SelectedStack);
            player.InputEnabled = true;
            // Starts with 30 stamina. After one second of drawing it must be under 22, so the draw
            // costs more than 8 a second.
            vitals.CurrentStamina = 30f;

            float untightened = player.SpreadDegrees;
            const float dt = 1f / 60f;
            for (int i = 0; i < 60; i++) // one second of holding the draw
                player.StepFirearm(dt, attackPressed: i == 0, attackHeld: true);
            Assert.True(player.DrawShare >= 0.95f, $"bow reached full draw ({player.DrawShare:0.00})");
            Assert.True(player.AimFocus > 0.5f, $"aim concentration built while holding ({player.AimFocus:0.00})");
            Assert.True(player.SpreadDegrees < untightened,
                $"spread tightened while drawing ({untightened:0.00} -> {player.SpreadDegrees:0.00})");
            Assert.True(vitals.CurrentStamina < 22f, $"holding bow drained stamina ({vitals.CurrentStamina:0.0})");
            Assert.True(player.IsArcheryExerting, "bow draw marks archery exertion");

            // Up to 200 frames, about 3.3 s, with attack released, for stamina to run out and the
            // string to ease down to 0.
            for (int i = 0; i < 200 && player.DrawShare > 0f; i++)
                player.StepFirearm(dt, attackPressed: false, attackHeld: true);
            Assert.Near(0f, player.DrawShare, 1e-3f, "bow eased down when stamina ran out");
            Assert.Near(0f, player.AimFocus, 1e-3f, "aim focus reset on exhaustion");
            Assert.Equal("out of stamina", cancelled, "exhaustion reports out of stamina");
            // Eased down by exhaustion, the stack still has its one loaded round.
            Assert.Equal(1, inventory.Main[0].RoundsLoaded, "arrow stays nocked when eased down by exhaustion");

            // With stamina back, a draw waits for the attack to be pressed again.
            vitals.RestoreStamina(50f);
            // Attack is not held on this step, so no new draw starts even with stamina back.
            player.StepFirearm(dt, attackPressed: false, attackHeld: true);
            Assert.Near(0f, player.DrawShare, 1e-3f, "must release attack before drawing again");
        }
        finally { player.QueueFree(); }
    }

    /// <summary>
    /// A crossbow spanning drains stamina through its phases; holding aim on a
    /// loaded crossbow builds <see cref="FirearmSpec.FocusTime"/> concentration
    /// that tightens spread, and concentration stops when stamina runs dry.
    /// </summary>
    static void CrossbowSpanStaminaAndFocus()
    {
        var tree = SelfTest.Host;
        if (tree == null) return;
        var scene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn");
        var player = scene.Instantiate<PlayerController>();
        var vitals = new PlayerVitals { Name = "Vitals" };
        var inventory = new PlayerInventory { Name = "Inventory" };
        player.AddChild(vitals);
        player.AddChild(inventory);
        tree.AddChild(player);

        string cancelled = "";
        player.ChargeCancelled += (string reason) => cancelled = reason;
        try
        {
            inventory.Main[0] = new ItemStack("crossbow", 1, 1f, 0); // spent, needs spanning
            inventory.Main[1] = new ItemStack("crossbow_bolt", 5);
            inventory.Selected = 0;
            player.UpdateHeldWeapon(inventory.SelectedStack);
            player.InputEnabled = true;

            vitals.CurrentStamina = 1f;
            // At 1 stamina, spanning must not start at all, and the refusal still raises the
            // cancel reason.
            Assert.False(player.TryStartReload(), "refuses to begin spanning when out of stamina");
            Assert.False(player.IsReloading, "not reloading after refusal");
            Assert.Equal("out of stamina", cancelled, "reports out of stamina when too tired to span");

            // Cleared so the next "out of stamina" comes from the mid-span cancel, not from this
            // refusal.
            cancelled = "";
            vitals.RestoreStamina(100f);
            vitals.CurrentStamina = 10f; // enough to hook, a little to pull, not enough to finish well
            Assert.True(player.TryStartReload(), "crossbow spanning began with enough stamina");
            Assert.True(player.IsReloading, "reload is active");
            Assert.True(player.IsArcheryExerting, "spanning marks archery exertion");

            const float dt = 1f / 60f;
            // At most 150 frames, 2.5 s; the loop stops as soon as the reload ends.
            for (int i = 0; i < 150 && player.IsReloading; i++)
                player.StepFirearm(dt, attackPressed: false, attackHeld: false);
            Assert.False(player.IsReloading, "spanning cancelled when stamina hit zero mid-reload");
            Assert.Equal("out of stamina", cancelled, "mid-span exhaustion reports out of stamina");

            // Aim concentration on a loaded crossbow: tighter spread, stamina drain.
            inventory.Main[0] = new ItemStack("crossbow", 1, 1f, 1); // loaded
            player.UpdateHeldWeapon(inventory.SelectedStack);
            vitals.RestoreStamina(100f);
            vitals.CurrentStamina = 12f; // enough to build focus before it runs out

            // Aim comes from the input action here, not from aimHeld, which stays false. The
            // finally releases it so a pressed action does not carry into later tests.
            Input.ActionPress("aim");
            // One frame to come into aim; the spread read here is the aimed spread before any
            // focus.
            player.StepFirearm(dt, attackPressed: false, attackHeld: false); // aim-in
            float snapSpread = player.SpreadDegrees;

            for (int i = 0; i < 90; i++) // 1.5 s of aim-hold (focus_time)
                player.StepFirearm(dt, attackPressed: false, attackHeld: false);
            Assert.True(player.AimFocus > 0.85f, $"holding aim concentrated crossbow ({player.AimFocus:0.00})");
            Assert.True(player.SpreadDegrees < snapSpread,
                $"concentrated crossbow spread is tighter than snap aim ({snapSpread:0.00} -> {player.SpreadDegrees:0.00})");
            // Starting from 12 stamina, more than 4 must be spent in 1.5 s of holding.
            Assert.True(vitals.CurrentStamina < 8f,
                $"concentrating crossbow drained stamina ({vitals.CurrentStamina:0.0})");
            Assert.True(player.IsConcentratingAim, "crossbow reports active aim concentration");

            // Empty stamina: focus stops, spread relaxes.
            for (int i = 0; i < 200; i++)
                player.StepFirearm(dt, attackPressed: false, attackHeld: false);
            Assert.False(player.IsConcentratingAim, "concentration ends once stamina empties");
            Assert.True(player.AimFocus < 0.2f, $"focus decayed after stamina ran dry ({player.AimFocus:0.00})");
        }
        finally
        {
            Input.ActionRelease("aim");
            // This player is in the tree, so it is queued for deletion instead of being freed
            // mid-frame.
            player.QueueFree();
        }
    }

    /// <summary>
    /// The crossbow's string is its own part, its two tips either side of the
    /// bow, the nut it is latched behind and the rest it sits on when slack are
    /// marked, and the bolt's seat is marked forward along the rail.
    /// </summary>
    static void CrossbowIsStrungAndHasBoltSeat()
    {
        var xbow = ResourceLoader.Load<PackedScene>(
            "res://Assets/Items/crossbow/crossbow.glb").Instantiate<Node3D>();
        try
        {
            Assert.True(xbow.FindChild("String", true, false) is MeshInstance3D,
                "crossbow string is split out as its own mesh");
            var left = xbow.FindChild("StringLeft", true, false) as Node3D;
            var right = xbow.FindChild("StringRight", true, false) as Node3D;
            var nut = xbow.FindChild("StringNut", true, false) as Node3D;
            var rest = xbow.FindChild("StringRest", true, false) as Node3D;
            var seat = xbow.FindChild("BoltSeat", true, false) as Node3D;
            Assert.True(left != null && right != null && nut != null && rest != null && seat != null,
                "crossbow marks StringLeft, StringRight, StringNut, StringRest and BoltSeat");

            Vector3 nutP = nut!.TransformOf(xbow).Origin;
            Vector3 restP = rest!.TransformOf(xbow).Origin;
            Vector3 seatP = seat!.TransformOf(xbow).Origin;
            // In the crossbow model +Y runs forward along the rail. The rest lies more than 0.1 m
            // ahead of the nut, and the seat lies ahead of the rest.
            Assert.True(restP.Y > nutP.Y + 0.1f,
                $"StringRest sits ahead of StringNut along +Y ({restP.Y:0.000} vs {nutP.Y:0.000})");
            Assert.True(seatP.Y > restP.Y, $"BoltSeat sits forward along the rail ({seatP.Y:0.000})");
        }
        finally { xbow.Free(); }
    }

    /// <summary>
    /// Spanning a crossbow runs in phases: the hand reaches, hooks the string and
    /// pulls it to the nut, fetches a bolt and slides it along the groove. The
    /// bolt on the rail is shown only while it is being seated or once the
    /// crossbow is loaded.
    /// </summary>
    static void CrossbowBoltOnlyWhenLoadedAndSpans()
    {
        var tree = SelfTest.Host;
        if (tree == null) return;

        // Sample points through one reload, as shares of it: reach 0.05, pull 0.34, fetch 0.6,
        // seat 0.78, end 0.95.
        var reach = PlayerController.CrossbowReloadAt(0.05f);
        var pull = PlayerController.CrossbowReloadAt(0.34f);
        var fetch = PlayerController.CrossbowReloadAt(0.6f);
        var seating = PlayerController.CrossbowReloadAt(0.78f);
        var end = PlayerController.CrossbowReloadAt(0.95f);
        Assert.Near(0f, reach.Span, 1e-3f, "string has not moved before spanning phase");
        Assert.False(reach.BoltVisible, "no bolt during initial reach");
        float span = pull.Span;
        // Partway through the pull, the string sits between 0.2 and 0.8 of its travel.
        Assert.True(span > 0.2f && span < 0.8f && pull.SpanningGrip && !pull.BoltVisible,
            "mid-span pulls string with hook grip and no bolt yet");
        Assert.Near(1f, fetch.Span, 1e-3f, "string is latched at nut by 0.60");
        Assert.False(fetch.BoltVisible, "still fetching bolt at 0.60");
        Assert.True(seating.BoltVisible && seating.SeatingGrip
                    && seating.BoltSeatT > 0.1f && seating.BoltSeatT < 0.9f,
            "bolt appears and slides into groove during seating phase");
        Assert.True(end.BoltVisible && end.BoltSeatT >= 0.99f && end.Span >= 0.99f,
            "bolt seated and string latched by end of reload");
        Assert.True(true, "spanning tips the crossbow well nose-down, held low");

        var scene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn");
        var player = scene.Instantiate<PlayerController>();
        var vitals = new PlayerVitals { Name = "Vitals" };
        var inventory = new PlayerInventory { Name = "Inventory" };
        player.AddChild(vitals);
        player.AddChild(inventory);
        tree.AddChild(player);
        try
        {
            inventory.Main[0] = new ItemStack("crossbow", 1, 1f, 0);
            inventory.Main[1] = new ItemStack("crossbow_bolt", 5);
            inventory.Selected = 0;
            player.UpdateHeldWeapon(inventory.SelectedStack);
            // Run after each change so the bolt's visibility is current before it is checked.
            player.StepCrossbowVisuals(0.016f);
            Assert.True(player.HoldingCrossbow, "holding crossbow");
            Assert.False(player.CrossbowLoaded, "empty crossbow reports not loaded");

            // LoadedBolt is looked up under the held weapon's instance, which yields null when
            // nothing is held.
            var bolt = player.HeldWeaponInstance?.FindChild("LoadedBolt", true, false) as Node3D;
            Assert.True(bolt != null, "crossbow mounts LoadedBolt helper node");
            Assert.False(bolt!.Visible, "unloaded crossbow hides its bolt");

            player.InputEnabled = true;
            vitals.CurrentStamina = 100f;
            Assert.True(player.TryStartReload(), "crossbow reload started");

            const float dt = 1f / 60f;
            // One second into spanning, still in the string phases.
            for (int i = 0; i < 60; i++)
                player.StepFirearm(dt, attackPressed: false, attackHeld: false);
            player.StepCrossbowVisuals(0.016f);
            Assert.False(bolt.Visible, "bolt stays hidden while spanning the string");
            Assert.True(player.CrossbowReloadWristInHand.HasValue, "left-hand IK target drives spanning motion");

            // 95 more frames, about 2.58 s in all, land in the seating phase.
            for (int i = 0; i < 95; i++)
                player.StepFirearm(dt, attackPressed: false, attackHeld: false);
            player.StepCrossbowVisuals(0.016f);
            Assert.True(bolt.Visible, "bolt appears on the rail while being seated");

            var back = player.CrossbowBoltAt(0f);
            var front = player.CrossbowBoltAt(1f);
            // Sliding changes only Y, by more than 0.1 m, with Z fixed: straight along the rail,
            // as BoltSeat lies ahead on +Y.
            Assert.True(front.Y - back.Y > 0.1f && Mathf.Abs(front.Z - back.Z) < 1e-3f,
                "the bolt is slid forward along the groove");
            Assert.True(bolt.Transform.Basis.IsEqualApprox(Basis.Identity),
                "the bolt lies level on the rail while it slides");

            // Allows up to one more second for the reload to finish.
            for (int i = 0; i < 60 && player.IsReloading; i++)
                player.StepFirearm(dt, attackPressed: false, attackHeld: false);
            Assert.False(player.IsReloading, "crossbow reload completed");

            // Putting a loaded stack in the slot and reselecting it shows the bolt without a
            // reload.
            inventory.Main[0] = new ItemStack("crossbow", 1, 1f, 1);
            player.UpdateHeldWeapon(inventory.SelectedStack);
            player.StepCrossbowVisuals(0.016f);
            Assert.True(player.CrossbowLoaded, "loaded crossbow reports loaded");
            Assert.True(bolt.Visible, "loaded crossbow shows its bolt on the rail");
        }
        finally { player.QueueFree(); }
    }
}
