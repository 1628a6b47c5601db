using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace AOTPack.Tests;

// Job 14: level and avatar changes.
public class LevelChangeTests
{
    // What the mod has put in the scene (its sounds, kept across levels, aside).
    static HashSet<string> Made() => Object.FindObjectsOfType<Transform>().Select(t => t.name)
        .Where(n => n.StartsWith("ODMGear_") && !n.Contains("Sfx")).ToHashSet();

    [Fact]
    public void ANewLevelClearsLinesShotsSpearsBlastsAndDebris_ANewAvatarIsFoundAndFiredFrom()
    {
        GameObject sword = null, gun = null;
        var l = Level.Start(x => { GunKit.Zones(x.Rig.avatar.transform); sword = SwordKit.Sword(); gun = GunKit.Gun("AP Gun", "Test.APGun", "L"); });
        Hand left = l.Rig.physicsRig.leftHand;
        Level.Hold(l.Rig.physicsRig.rightHand, sword);
        // Spears loaded from an item held in the sword's zone, fired with B.
        void Spears(string barcode, int after)
        {
            SwordKit.Spears(left, sword, barcode);
            Loader.Frames(3);
            Level.Press(l.Right.SetB, after);
        }
        // Three spears stuck in the wall and blown up, one stuck there, one in flight.
        Spears("Test.ThunderSpearItemX3", 50);
        Level.Press(l.Right.SetB, 40);
        Spears("Test.ThunderSpearItem", 50);
        Spears("Test.ThunderSpearItem", 24);
        // The gun in the left hand: a barrel mounted from the hip, a pellet fired, the barrel dropped.
        Level.Hold(left, gun);
        Loader.Frame();
        gun.transform.position += l.Part("BarrelReloadZone").position - Level.Find(gun.transform, "BarrelZone_L").position;
        Loader.Frames(6);
        Level.Hold(left, gun);
        l.Right.SetTrigger(true);   // the sword's line goes out
        Level.Press(l.Left.SetTrigger, 1);
        Level.Press(l.Left.SetB, 1);
        Assert.Subset(Made(), new HashSet<string> { "ODMGear_APBarrel", "ODMGear_BlastSmoke", "ODMGear_CableSegment", "ODMGear_ThunderSpear", "ODMGear_Trail" });
        int blasts = Loader.Log.Count(s => s.Contains("Thunder blast at"));

        // Nothing from the last level shows or acts in the next: no blast, no pellet into the crate, no pull.
        ObjectDestructible crate = null;
        l.Load(2, "Next Level", _ =>
        {
            crate = Level.Box("Crate", new Vector3(-0.25f, 1.2f, 6f), Vector3.one).gameObject.AddComponent<ObjectDestructible>();
            crate.maxHealth = crate.health = 100f;
        });
        RigManager rig = l.Rig;
        Loader.Frames(300);
        Assert.Empty(Made());
        Assert.Equal(blasts, Loader.Log.Count(s => s.Contains("Thunder blast at")));
        Assert.Equal(100f, crate.health);
        Assert.Equal(new Vector3(0f, 0.95f, 0f), rig.physicsRig.torso._pelvisRb.position);

        // A second avatar while a line is out: the line is let go; its ODM parts, blade boxes and
        // reload zones are found, and the next shot leaves from it.
        gun = GunKit.Gun("AP Gun", "Test.APGun", "L");
        Level.Hold(rig.physicsRig.leftHand, gun);
        Level.Hold(rig.physicsRig.rightHand, Level.Item("Sword", "Test.ODMSword"));
        BaseController right = rig.controllerRig.rightController;
        right.SetTrigger(true);
        Loader.Frames(60);
        Transform avatar = rig.SwapAvatar("Second Avatar").transform;
        Level.Dress(avatar);
        GunKit.Zones(avatar);
        avatar.localPosition = new Vector3(1f, 0f, 0f);
        Transform hook = Level.Find(avatar, "ODM_Hook_R");
        Loader.Frames(2);
        Assert.False(hook.gameObject.activeSelf);
        Assert.Equal(new Vector3(0.1f, 0.3f, 0.1f) * 1.5f, Level.Find(avatar, "Blade_Box_R").GetComponent<BoxCollider>().size);
        gun.transform.position += Level.Find(avatar, "BarrelReloadZone").position - Level.Find(gun.transform, "BarrelZone_L").position;
        Loader.Frames(6);
        Assert.True(Level.Find(gun.transform, "APGunBarrel").gameObject.activeSelf);
        right.SetTrigger(false);
        Level.Press(right.SetTrigger, 0);
        right.SetTrigger(true);
        Loader.Frame();
        Assert.True(hook.gameObject.activeSelf);
        Assert.InRange(Vector3.Distance(hook.position, Level.Find(avatar, "ODM_Origin_R").position), 0.01f, 0.5f);
        TestGame.NoErrors();
    }

    [Fact]
    public void ALevelLoadStopsTheGasLoopAndForgetsAFlip()
    {
        var l = Level.Start();
        Level.Hold(l.Rig.physicsRig.rightHand, Level.Item("Sword", "Test.ODMSword"));
        l.Rig.physicsRig.physG.isGrounded = false;
        l.Right.SetA(true);
        Loader.Frames(15);
        l.Right.Stick = new Vector2(0f, 1f);
        Loader.Frames(5);
        AudioSource gas = Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "ODMGear_GasSfx");
        Assert.True(gas.isPlaying && !l.Rig.physicsRig.ballLocoEnabled);
        l.Load(2, "Next Level");
        Loader.Frames(10);
        Assert.False(gas.isPlaying);
        Assert.DoesNotContain(Loader.Log, s => s.Contains("Flip dropped"));
        TestGame.NoErrors();
    }
}
