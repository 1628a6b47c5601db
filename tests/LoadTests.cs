/*
 * Starts the game once and checks four things: the mod loads with its banner, every ODMGear
 * preference holds the default listed in Defaults, the settings page is built, and no error is
 * logged.
 */
using System.Globalization;
using System.Linq;
using MelonLoader;
using Xunit;

namespace AOTPack.Tests;

// Job 1: the loader finds the mod, creates Main and calls OnInitializeMelon.
public class LoadTests
{
    /// <summary>
    /// One Name=value pair per setting, separated by single spaces. The pair count is compared with
    /// the category's entries, so every setting needs a pair here.
    /// </summary>
    const string Defaults = "MaxRange=60 HookFlightSpeed=40 ReelAcceleration=25 ReelSpeed=16 StopDistance=2 " +
        "GasAcceleration=30 GasFollowsHead=true AimPitchDegrees=0 AimYawDegrees=0 SteerAcceleration=14 SfxLoudness=2 " +
        "UseGameMixer=true DebrisLifetime=8 LineGasUpwardLift=10 LineGasMaxUpwardSpeed=8 ApGunTapSeconds=0.2 " +
        "ApGunKnockback=6 ApGunRecoil=0 ApGunRecoilTwist=6 ApGunDebugLog=true ApGunEffects=true ApGunFlashSize=1 " +
        "ApGunGrappleOffset=false ApGunGrappleYaw=0 ApGunGrapplePitch=0 ApGunS4MagSize=15 ApGunS4Damage=8 " +
        "ApGunS4Recoil=0.4 ApGunCrosshair=true ApGunCrosshairSize=1 BodyFlipEnabled=true BodyFlipOnGround=false " +
        "BodyFlipMaxSpeed=360 BodyFlipDeadzone=0.2 BodyFlipResponse=1500 BodyFlipTurnSpeed=180 SwordFlipTapWindow=0.25 " +
        "SwordFlipAxis=2 ThunderSpearRadius=6 ThunderSpearForce=12 ThunderSpearPrimeDelay=0.35 ThunderSpearAutoFuse=0 " +
        "ThunderSpearDamage=1000 ThunderSpearFalloff=0 ThunderSpearLift=0.3 ThunderSpearVisualScale=1 " +
        "ThunderSpearVolume=1 ThunderSpearKillsNpcs=true ThunderSpearKillsPlayers=true ThunderSpearBreaksObjects=true " +
        "ThunderSpearSpread=1.5 ThunderSpearThroughWalls=true ThunderSpearSpeed=45 ThunderSpearHurtsPlayer=false " +
        "ThunderSpearAimController=false RopePhysics=true ApGunAutoReel=false RopePullRatio=3 RopePullLift=4 " +
        "RopePullResistance=30 FusionSync=true FusionDamage=true ApGunHurtsPlayer=true ApGunPelletDamage=20 ApGunBlood=1";

    [Fact]
    public void EverySettingHasItsDefaultTheMenuIsBuiltAndNothingFails()
    {
        TestGame.Start();
        Assert.Contains("[MelonLoader] AOTPack v1.0.0 by Bravavan (AOTPack.dll)", Loader.Log);
        var defaults = Defaults.Split(' ').Select(d => d.Split('=')).ToList();
        // Each pair splits at '='. A value of "true" or "false" is checked as a bool setting; any
        // other value is checked as a float parsed with the invariant culture.
        foreach (var d in defaults)
            if (d[1] is "true" or "false") Assert.Equal(d[1] == "true", TestGame.Setting<bool>(d[0]).Value);
            else Assert.Equal(float.Parse(d[1], CultureInfo.InvariantCulture), TestGame.Setting<float>(d[0]).Value);
        // Equal counts mean the category holds no setting that is missing from Defaults.
        Assert.Equal(defaults.Count, MelonPreferences.CreateCategory("ODMGear").Entries.Count);
        Assert.NotNull(BoneLib.BoneMenu.Page.Root.Find<BoneLib.BoneMenu.Page>("ODM Gear"));
        // Finding the page is not enough: the log must also lack the skip message.
        Assert.DoesNotContain(Loader.Log, l => l.Contains("skipping the BoneMenu page"));
        TestGame.NoErrors();
    }
}
