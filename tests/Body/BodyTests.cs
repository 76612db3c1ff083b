/*
 * Checks body and bot rules through their static helpers: the appearance wire line and how it
 * cleans up foreign values, fall damage by impact speed, hit zones, knockback, prey weighting,
 * siege sizing, a bot's free-will choice and build-piece placement. Each test passes fixed numbers
 * and asserts exact results, so the values below serve as worked examples.
 */
using Godot;
using Xunit;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.App;
using Zalteno.Core.Bots;
using Zalteno.Core.Combat;
using Zalteno.Core.World.Life;

namespace Zalteno.Tests;

public class BodyTests
{
    [Fact]
    public void AppearanceTravelsOnItsWireLineAndForeignValuesAreSanitised()
    {
        var sent = Appearance.Default(BodyType.Female) with
        {
            Eyes = Eyes.Presets[2].Colour,
            HairColour = HairStyles.Colours[3].Colour,
            Beard = "",
        };

        // The wire line carries the female appearance, so decoding it with BodyType.Male still
        // gives back the sent hair and brows.
        var back = Appearance.FromWire(sent.ToWire(), BodyType.Male);
        Assert.Equal("ponytail", back.Hair);
        Assert.Equal("brows_arched", back.Brows);
        Assert.Equal(sent.Eyes.ToHtml(false), back.Eyes.ToHtml(false));
        Assert.Equal(sent.HairColour.ToHtml(false), back.HairColour.ToHtml(false));

        // Unknown hair and beard ids decode to empty, a known brow id is kept, the translucent
        // hair colour comes back with alpha 1, and an eye value that isn't a colour falls back to
        // Eyes.Default.
        var foreign = Appearance.FromWire("e=zz;h=mohawk_x;hc=ff000080;b=goatee_x;br=brows_thick", BodyType.Male);
        Assert.Equal("", foreign.Hair);
        Assert.Equal("", foreign.Beard);
        Assert.Equal("brows_thick", foreign.Brows);
        Assert.Equal(1f, foreign.HairColour.A);
        Assert.Equal(Eyes.Default.ToHtml(false), foreign.Eyes.ToHtml(false));
    }

    [Fact]
    public void FallDamageGrowsWithTheHeightAndWaterSoftensIt()
    {
        // √(2gh) is the speed of a free fall from height h, so these are the impact speeds after 3
        // m and 10 m; the 3 m fall does no damage and the 10 m fall does 32.78.
        float fromThreeMetres = Mathf.Sqrt(2f * FallDamage.Gravity * 3f);
        float fromTenMetres = Mathf.Sqrt(2f * FallDamage.Gravity * 10f);

        Assert.Equal(0f, FallDamage.ForPlayer(fromThreeMetres));
        Assert.Equal(32.78f, FallDamage.ForPlayer(fromTenMetres), 2);
        Assert.Equal(0f, FallDamage.ForPlayer(fromTenMetres, intoDeepWater: true));
        Assert.True(FallDamage.ForPlayer(fromTenMetres, shallowWaterDepth: 1.2f) < FallDamage.ForPlayer(fromTenMetres));
    }

    [Fact]
    public void AHitIsResolvedToHeadBodyOrLimbAndScaled()
    {
        // On a 1.8 m upright body of 0.3 m radius, a hit 1.7 m up on its axis is head and 1.0 m up
        // is body; the same 1.0 m height out at the radius is limb, and so is a hit 0.3 m up.
        var upright = new AnimalSpecies { Id = "walker", BodyHeight = 1.8f, BodyRadius = 0.3f, Upright = true };
        var feet = new Vector3(10f, 2f, -4f);

        Assert.Equal(HitZone.Head, HitZones.Classify(upright, feet, 0f, feet + new Vector3(0f, 1.7f, 0f)));
        Assert.Equal(HitZone.Body, HitZones.Classify(upright, feet, 0f, feet + new Vector3(0f, 1.0f, 0f)));
        Assert.Equal(HitZone.Limb, HitZones.Classify(upright, feet, 0f, feet + new Vector3(0.3f, 1.0f, 0f)));
        Assert.Equal(HitZone.Limb, HitZones.Classify(upright, feet, 0f, feet + new Vector3(0f, 0.3f, 0f)));
        // A head hit doubles the damage and a limb hit halves it: 10 becomes 20 and 5.
        Assert.Equal(20f, HitZones.Apply(10f, HitZone.Head));
        Assert.Equal(5f, HitZones.Apply(10f, HitZone.Limb));
    }

    [Fact]
    public void KnockbackShovesByMassTossesHardHitsAndBleedsAway()
    {
        Assert.Equal(3f, Knockback.Speed(6f, 1f, 320f), 4);
        Assert.Equal(Knockback.MaxSpeed, Knockback.Speed(6f, 1f, 20f));

        Vector3 shove = Knockback.Impulse(Vector3.Zero, new Vector3(0f, 5f, 2f), 9f, Vector3.Right);
        Assert.Equal(0f, shove.X, 4);
        Assert.Equal(1.4f, shove.Y, 4);
        Assert.Equal(9f, shove.Z, 4);

        Assert.Equal(0f, Knockback.StaggerFor(0.4f));
        Assert.Equal(0.9f, Knockback.StaggerFor(8f));
        Assert.Equal(6.5f, Knockback.Decay(new Vector3(12f, 0f, 0f), 0.5f).X, 4);
    }

    [Fact]
    public void AHunterRanksAPlayerOverABotAndTakesAnimalsOnlyPastItsTemper()
    {
        float player = Aggression.PreyWeight(PreyKind.Player, 0.5f, 2f);
        float bot = Aggression.PreyWeight(PreyKind.Bot, 0.5f, 2f);

        Assert.True(player > bot);
        // A weight of negative infinity means the animal can never outrank other prey; with 0.3
        // instead of 2 as the last argument the weight becomes finite but still stays below the
        // bot's.
        Assert.True(float.IsNegativeInfinity(Aggression.PreyWeight(PreyKind.Animal, 0.5f, 2f)));
        Assert.True(Aggression.PreyWeight(PreyKind.Animal, 0.5f, 0.3f) < bot);
    }

    [Fact]
    public void PressureDrawsASiegeAndTierSizesIt()
    {
        Assert.Equal(0f, HordeDirector.SiegeChance(HordeDirector.SiegeThreshold));
        // Pressure at the threshold gives no chance, 2.5 gives 0.3 and 10 gives MaxSiegeChance;
        // the same pressure of 2.4 sizes tier 1 at 3 waves and tier 4 at 6.
        Assert.Equal(0.3f, HordeDirector.SiegeChance(2.5f), 4);
        Assert.Equal(HordeDirector.MaxSiegeChance, HordeDirector.SiegeChance(10f));
        Assert.Equal(3, HordeDirector.SiegeWaves(2.4f, 1));
        Assert.Equal(6, HordeDirector.SiegeWaves(2.4f, 4));
        Assert.Equal(HordeDirector.MinWaveSize, HordeDirector.WaveSize(0f));
        Assert.Equal(6, HordeDirector.WaveSize(1f, 2));
    }

    [Fact]
    public void ABotWithAFullPackHaulsAndAtNightWithZombiesNearItDefends()
    {
        var profile = new BotProfile("even", "", default, "", 1f, 1f, 1f, 1f, 1f, 1f, 1f);
        // The day context has a full pack (the night copy lowers PackFillFraction to 0.5), and the
        // profile's numeric fields are all 1, so the choice depends only on the situation.
        var day = new BotFreeWillContext(1f, 100f, 100f, 1f, 10, 30, 30, 1, false, false, false, 1,
            1000f, 1000f, 1000f, true, true, false, 0f, 0f);

        Assert.Equal(BotFreeWillAction.DropoffHaul, BotFreeWill.PickBestAction(profile, day));

        var night = day with { PackFillFraction = 0.5f, IsNight = true, NearestZombieDist = 40f };
        Assert.Equal(BotFreeWillAction.DefendCamp, BotFreeWill.PickBestAction(profile, night));
    }

    [Fact]
    public void ABuildPieceIsTurnedWithTheSiteAndSnappedToTheGround()
    {
        var piece = new BotBuildPiece("wall", new Vector3(2f, 0.5f, 0f), 90f, GroundSnap: false);
        // Turning the piece's (2, 0) offset by the site's π/2 yaw gives (0, −2), so X stays 100
        // and Z drops to 48. Y is the site height 7 plus the offset's 0.5, and the piece's 90°
        // added to π/2 gives a yaw of π.
        var (pos, yaw) = BotBuildCatalog.TransformPiece(new Vector3(100f, 0f, 50f), 7f, Mathf.Pi / 2f, piece);

        Assert.Equal(100f, pos.X, 3);
        Assert.Equal(7.5f, pos.Y, 3);
        Assert.Equal(48f, pos.Z, 3);
        Assert.Equal(Mathf.Pi, yaw, 3);

        // With GroundSnap the height comes from the ground function (3 here) instead of the site's
        // 7, so Y is 3.5.
        var snapped = BotBuildCatalog.TransformPiece(new Vector3(100f, 0f, 50f), 7f, 0f,
            piece with { GroundSnap = true }, (x, z) => 3f);
        Assert.Equal(3.5f, snapped.Pos.Y, 3);
    }
}
