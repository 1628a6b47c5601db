using System.Linq;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.VFX;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace AOTPack.Tests;

// Jobs 8 to 12: the AP gun's shot, grapple and barrel, the S4 and the crosshair, played in a level.
public class ApGunTests
{
    Level level;
    GameObject gun;

    // The level with the avatar's reload zones and the gun in the right hand (not yet looked at).
    void Start(string name = "AP Gun", string barcode = "Test.APGun")
    {
        level = Level.Start(l =>
        {
            GunKit.Zones(l.Rig.avatar.transform);
            gun = GunKit.Gun(name, barcode);
            Level.Hold(l.Rig.physicsRig.rightHand, gun);
        });
    }

    // An NPC standing in the line of fire at z, its body worn with a surface that leaves a decal.
    static AIBrain Npc(float z, out ImpactProperties impact)
    {
        AIBrain npc = AIBrain.Build("NPC", new Vector3(0.25f, 0f, z), 100f);
        impact = npc.gameObject.AddComponent<ImpactProperties>();
        impact.surfaceData = new SurfaceData { ParicleColorTint = new Color(0.5f, 0f, 0f, 1f) };
        impact.surfaceData.bulletDecalSpawnable.crateRef = new SpawnableCrateReference("Test.Decal");
        impact.surfaceData.materialLevels[AttackType.Piercing] = new SurfaceData.MaterialLevel("Flesh");
        var decal = new GameObject("Decal");
        decal.AddComponent<DecalProjector>();
        decal.SetActive(false);
        AssetWarehouse.Register("Test.Decal", decal);
        return npc;
    }

    // Holds the gun's barrel zone in the named avatar zone for 0.07 s (zones are checked every
    // 0.05 s), then back in the hand.
    void Reload(string zone = "BarrelReloadZone")
    {
        Vector3 home = gun.transform.position;
        gun.transform.position += level.Part(zone).position - Level.Find(gun.transform, "BarrelZone_R").position;
        Loader.Frames(6);
        gun.transform.position = home;
    }

    void Tap() => Level.Press(level.Right.SetTrigger, 2);

    static int Logged(string text) => Loader.Log.Count(l => l.Contains(text));

    [Fact]
    public void Job8_ATapFiresOnePelletThatHurtsPushesAndBloodiesTheNpc()
    {
        Start();
        AIBrain npc = Npc(10f, out ImpactProperties impact);
        Loader.Frame();
        Reload();
        Rigidbody chest = Level.Find(npc.transform, "Chest").GetComponent<Rigidbody>();
        Tap();
        Assert.NotNull(Level.Named("ODMGear_MuzzleFlash").FirstOrDefault());
        Assert.NotNull(Level.Named("ODMGear_Trail").FirstOrDefault());
        Assert.Equal(100f, npc.behaviour.health.cur_hp);
        int frames = 0;
        while (npc.behaviour.health.cur_hp == 100f && frames++ < 20) Loader.Frame();
        Assert.InRange(frames, 5, 12);
        Assert.Equal(80f, npc.behaviour.health.cur_hp, 3);
        Assert.Equal(Vector3.zero, chest.velocity);
        Loader.Frames(10);
        Assert.True(chest.velocity.z > 5f);
        Assert.Equal(1, impact.effectsPlayed);
        DecalProjector decal = Object.FindObjectOfType<DecalProjector>();
        Assert.Equal((1, "Flesh", new Color(0.5f, 0f, 0f, 1f)), (decal.created, decal.level.name, decal.tint));
        Assert.Equal(chest.transform, decal.transform.parent);
        Assert.True(level.Rig.physicsRig.rightHand.rb.angularVelocity.x < -5f);
        Tap();
        Loader.Frames(15);
        Assert.Equal(80f, npc.behaviour.health.cur_hp, 3);
        Assert.Equal(1, Logged("AP shot ignored: barrel mounted=True, already fired=True"));
        TestGame.NoErrors();
    }

    // Also in the next level, after a line in this one: the pull is measured on the new rig.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Job9_AHeldTriggerHooksTheWallAndPullingTheHandInShortensTheRope(bool nextLevel)
    {
        Start();
        if (nextLevel)
        {
            level.Right.SetTrigger(true);
            Loader.Frames(75);
            level.Load(2, "Next Level", l =>
            {
                gun = GunKit.Gun("AP Gun", "Test.APGun");
                Level.Hold(l.Rig.physicsRig.rightHand, gun);
            });
        }
        level.Right.SetTrigger(true);
        Loader.Frames(75);
        Transform hook = Level.Find(gun.transform, "Hook");
        Assert.True(hook.gameObject.activeSelf);
        Assert.Equal(20f, hook.position.z, 2);
        Assert.Equal(Vector3.zero, level.Pelvis.velocity);
        // The hand moves 0.1 m toward the point below the head: 0.3 m of rope comes in, and the
        // overstretched rope pulls the body at its stiffness of 12 per metre.
        Transform ctrl = level.Right.transform;
        ctrl.position += (new Vector3(0f, 1.35f, 0f) - ctrl.position).normalized * 0.1f;
        Vector3 along = (hook.position - level.Pelvis.position).normalized;
        for (int i = 0; i < 5 && Vector3.Dot(level.Pelvis.velocity, along) < 0.01f; i++) Loader.Frame();
        Assert.Equal(3.6f, Vector3.Dot(level.Pelvis.velocity, along), 1);
        // The pull lifts the body (RopePullLift) and drags the hand away from it (RopePullResistance).
        Rigidbody hand = level.Rig.physicsRig.rightHand.rb;
        Assert.True(level.Pelvis.velocity.y > 0.05f);
        Assert.True(Vector3.Dot(hand.velocity, hand.position - level.Pelvis.position) > 0.05f);
        TestGame.NoErrors();
    }

    [Fact]
    public void Job10_BDropsTheSpentBarrelAndTheReloadZoneMountsAFreshOne()
    {
        Start();
        Loader.Frame();
        for (int shot = 0; shot < 2; shot++)
        {
            Reload();
            Assert.True(Level.Find(gun.transform, "APGunBarrel").gameObject.activeSelf);
            // The first barrel goes unspent, without the sound; the second after its shot, with it.
            if (shot == 1) Tap();
            Level.Press(level.Right.SetB, 0);
            Assert.Equal(shot, Level.Heard("AP_BarrelRelease").Count);
            Assert.False(Level.Find(gun.transform, "APGunBarrel").gameObject.activeSelf);
        }
        var dropped = Object.FindObjectsOfType<Rigidbody>().Where(b => b.name == "ODMGear_APBarrel").ToList();
        Assert.Equal(2, dropped.Count(b => b.useGravity));
        Reload();
        Tap();
        Assert.Equal(2, Logged("AP shot: firing from Muzzle"));
        TestGame.NoErrors();
    }

    [Fact]
    public void Job11_TheS4FiresItsMagazineThenOnlyLogsAndItsRightZoneRefillsIt()
    {
        Start("S4", "Test.APGunS4");
        AIBrain npc = Npc(10f, out _);
        Loader.Frame();
        Tap();
        Loader.Frames(12);
        Assert.Equal(92f, npc.behaviour.health.cur_hp, 3);
        for (int i = 0; i < 14; i++) Tap();
        Assert.Equal(1, Logged("Muzzle, 0 rounds left"));
        Tap();
        Assert.Equal(1, Logged("AP S4 shot ignored: out of rounds"));
        Assert.Equal(15, Level.Heard("S4_Shot").Count);
        Reload("S4_ReloadZone_L");
        Tap();
        Assert.Equal(2, Logged("AP S4 shot ignored: out of rounds"));
        Reload("S4_ReloadZone_R");
        Assert.Equal(1, Logged("AP S4 reloaded: 15 rounds"));
        Tap();
        Assert.Equal(2, Logged("Muzzle, 14 rounds left"));
        TestGame.NoErrors();
    }

    [Fact]
    public void Job12_TheCrosshairSitsOnTheWallSizedByDistanceAndHidesWhenSpent()
    {
        Start();
        Loader.Frame();
        Assert.Null(Level.Named("ODMGear_Crosshair").FirstOrDefault());
        Reload();
        Loader.Frame();
        Transform x = Level.Named("ODMGear_Crosshair").FirstOrDefault();
        Vector3 eye = level.Rig.physicsRig.m_head.position;
        Assert.True(Vector3.Distance(new Vector3(0.25f, 1.25f, 19.99f), x.position) < 0.001f);
        Assert.Equal(Vector3.Distance(eye, x.position) * 0.03f, x.localScale.x, 4);
        Assert.True(Vector3.Distance((eye - x.position).normalized, x.forward) < 0.001f);
        level.Wall.position = new Vector3(0f, 2.5f, 5.5f);
        Loader.Frame();
        Assert.Equal(4.99f, x.position.z, 3);
        Assert.Equal(Vector3.Distance(eye, x.position) * 0.03f, x.localScale.x, 4);
        Tap();
        Assert.False(x.gameObject.activeSelf);
        TestGame.NoErrors();
    }

    // The pellet's damage rules, one target each in the line of fire: an NPC's brain on a plain
    // body (no muscles: its health is cut directly), a breakable (pushed, never bloodied), another
    // player (nothing taken here outside a lobby) and the shooter, hit only with ApGunHurtsPlayer.
    [Theory]
    [InlineData("npc body", 80f, true, 1)]
    [InlineData("crate", 40f, true, 0)]
    [InlineData("other player", 100f, true, 1)]
    [InlineData("self", 80f, true, 1)]
    [InlineData("self, unhurt", 100f, false, 0)]
    public void ThePelletDamagesEachKindOfTargetByItsRule(string target, float health, bool pushed, int blood)
    {
        Start();
        TestGame.Setting<bool>("ApGunHurtsPlayer").Value = target != "self, unhurt";
        var at = new Vector3(0.25f, 1.25f, 8f);
        Rigidbody body;
        System.Func<float> hp = null;
        if (target.StartsWith("self"))
        {
            body = level.Rig.physicsRig.torso._chestRb;
            hp = () => level.Rig.GetComponent<Il2CppSLZ.Marrow.Player_Health>().curr_Health;
        }
        else if (target == "other player")
        {
            var other = Il2CppSLZ.Marrow.RigManager.Build("Other", new Vector3(0.25f, 0f, 8f));
            body = other.physicsRig.torso._chestRb;
            hp = () => other.GetComponent<Il2CppSLZ.Marrow.Player_Health>().curr_Health;
        }
        else
        {
            body = Level.Box(target, at, Vector3.one * 0.5f).gameObject.AddComponent<Rigidbody>();
            body.mass = 2f;
            body.useGravity = false;
        }
        ImpactProperties impact = body.gameObject.AddComponent<ImpactProperties>();
        if (target == "crate")
        {
            var crate = body.gameObject.AddComponent<ObjectDestructible>();
            crate.maxHealth = crate.health = 50f;
            hp = () => crate.health;
        }
        else if (target == "npc body")
        {
            var brain = body.gameObject.AddComponent<AIBrain>();
            hp = () => brain.behaviour.health.cur_hp;
        }
        Loader.Frame();
        Reload();
        if (target.StartsWith("self"))
            gun.transform.SetPositionAndRotation(new Vector3(0f, 1.3f, 3f), Quaternion.Euler(0f, 180f, 0f));
        Tap();
        Loader.Frames(25);
        Assert.Equal(health, hp(), 3);
        Assert.Equal(pushed, body.velocity.sqrMagnitude > 1f);
        Assert.Equal(blood, impact.effectsPlayed);
        TestGame.NoErrors();
    }

    // The trigger's split: released within ApGunTapSeconds it fires the pellet; held past it, it
    // fires the hook instead, and letting go then only takes the hook in.
    [Theory]
    [InlineData(1, true)]
    [InlineData(30, false)]
    public void TheTriggerTapsAShotOrHoldsAHook(int heldFrames, bool shot)
    {
        Start();
        Loader.Frame();
        Reload();
        Transform hook = Level.Find(gun.transform, "Hook");
        level.Right.SetTrigger(true);
        Loader.Frames(heldFrames);
        Assert.Equal(!shot, hook.gameObject.activeSelf);
        level.Right.SetTrigger(false);
        Loader.Frames(2);
        Assert.Equal(shot ? 1 : 0, Logged("AP shot: firing"));
        Assert.False(hook.gameObject.activeSelf);
        TestGame.NoErrors();
    }

    // ApGunBlood repeats the game's effect per whole point (0 is off) and ApGunKnockback 0 leaves the
    // NPC where it stands; ApGunRecoil pushes the body back, and the S4 kicks by ApGunS4Recoil.
    [Theory]
    [InlineData("AP Gun", 0f, 6f, 0f, 0, -6f, -2f)]
    [InlineData("AP Gun", 2f, 0f, 2f, 2, -6f, -2f)]
    [InlineData("AP Gun S4", 1f, 6f, 2f, 1, -2.4f, -0.8f)]
    public void BloodKnockbackAndRecoilFollowTheirSettings(string name, float blood, float knockback,
        float recoil, int effects, float twist, float kick)
    {
        Start(name, null);
        TestGame.Setting<float>("ApGunBlood").Value = blood;
        TestGame.Setting<float>("ApGunKnockback").Value = knockback;
        TestGame.Setting<float>("ApGunRecoil").Value = recoil;
        AIBrain npc = Npc(10f, out ImpactProperties impact);
        Loader.Frame();
        Reload();
        Tap();
        Loader.Frames(20);
        Assert.Equal(effects, impact.effectsPlayed);
        Assert.Equal(effects > 0 ? 1 : 0, Object.FindObjectsOfType<DecalProjector>().Length);
        Assert.Equal(knockback > 0f, Level.Find(npc.transform, "Pelvis").GetComponent<Rigidbody>().velocity.z > 1f);
        Assert.Equal(twist, level.Rig.physicsRig.rightHand.rb.angularVelocity.x, 3);
        Assert.Equal(recoil > 0f ? kick : 0f, level.Pelvis.velocity.z, 3);
        TestGame.NoErrors();
    }

    // With ApGunGrappleOffset the hook goes right and up of the bore by ApGunGrappleYaw and
    // ApGunGrapplePitch; with ApGunAutoReel the line reels the player in without a pull.
    [Fact]
    public void TheGrappleTakesItsAimOffsetAndAutoReelPullsByItself()
    {
        Start();
        TestGame.Setting<bool>("ApGunGrappleOffset").Value = true;
        TestGame.Setting<float>("ApGunGrappleYaw").Value = 10f;
        TestGame.Setting<float>("ApGunGrapplePitch").Value = 5f;
        TestGame.Setting<bool>("ApGunAutoReel").Value = true;
        level.Right.SetTrigger(true);
        Loader.Frames(80);
        Vector3 hook = Level.Find(gun.transform, "Hook").position;
        Assert.True(Vector3.Distance(new Vector3(3.66f, 2.97f, 20f), hook) < 0.02f, hook.ToString());
        Assert.True(Vector3.Dot(level.Pelvis.velocity, hook - level.Pelvis.position) > 0.1f);
        TestGame.NoErrors();
    }

    // The X grows with ApGunCrosshairSize and hides when nothing is in range or ApGunCrosshair is off.
    [Fact]
    public void TheCrosshairFollowsItsSettingsAndHidesOutOfRange()
    {
        Start();
        Loader.Frame();
        Reload();
        Loader.Frame();
        Transform x = Level.Named("ODMGear_Crosshair").FirstOrDefault();
        float size = x.localScale.x;
        TestGame.Setting<float>("ApGunCrosshairSize").Value = 2f;
        Loader.Frame();
        Assert.Equal(2f * size, x.localScale.x, 4);
        gun.transform.rotation = Quaternion.Euler(-80f, 0f, 0f);
        Loader.Frame();
        Assert.False(x.gameObject.activeSelf);
        gun.transform.rotation = Quaternion.identity;
        Loader.Frame();
        Assert.True(x.gameObject.activeSelf);
        TestGame.Setting<bool>("ApGunCrosshair").Value = false;
        Loader.Frame();
        Assert.False(x.gameObject.activeSelf);
        TestGame.NoErrors();
    }

    // What the mod takes for a gun and its parts, by barcode or name: an S4 by its name alone, the
    // fallbacks for a muzzle (fire zone), a barrel zone (reloading zone, any side) and a rope
    // (cylinder) with no ODM..Function part; an item that is neither is no gun.
    [Theory]
    [InlineData("AP Gun S4", null, "", "barrel=APGunBarrel, barrelZone=BarrelZone_R, fireZone=Muzzle, bullet=Bullet, S4=True, side=r")]
    [InlineData("Pistol", "Mod.APGun.Pistol", "Muzzle=Shell_BulletFireZone BarrelZone_R=Barrel_ReloadingZone",
        "fireZone=Shell_BulletFireZone, bullet=Bullet, S4=False, side=any")]
    [InlineData("Pistol", "Mod.APGun.Pistol", "ODM_APGun_Function=Parts Rope=Cylinder", "origin=Origin, hook=Hook, rope=Cylinder,")]
    [InlineData("Pistol", "Mod.Pistol", "", null)]
    public void TheGunAndItsPartsAreFoundByName(string name, string barcode, string renames, string found)
    {
        Start(name, barcode);
        foreach (string r in renames.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            Level.Find(gun.transform, r.Split('=')[0]).name = r.Split('=')[1];
        Loader.Frame();
        if (found == null) Assert.Equal(0, Logged("AP gun"));
        else Assert.Equal(1, Logged(found));
        TestGame.NoErrors();
    }

    // A sword with a thunder spear loaded aims the X along the spear; with none loaded there is none.
    [Fact]
    public void TheCrosshairMarksALoadedSpearsAim()
    {
        GameObject sword = null, spear = null;
        level = Level.Start(l =>
        {
            sword = SwordKit.Sword();
            Level.Hold(l.Rig.physicsRig.rightHand, sword);
            spear = Level.Item("Spear", "Test.ThunderSpearItem");
            Level.Hold(l.Rig.physicsRig.leftHand, spear);
        });
        Loader.Frames(3);
        Assert.Null(Level.Named("ODMGear_Crosshair").FirstOrDefault());
        spear.transform.position = Level.Find(sword.transform, "ThunderSpearZone").position;
        Loader.Frames(3);
        Vector3 primary = Level.Find(sword.transform, "Primary").position;
        Transform x = Level.Named("ODMGear_Crosshair").FirstOrDefault();
        Assert.True(Vector3.Distance(new Vector3(primary.x, primary.y, 19.99f), x.position) < 0.001f, x.position.ToString());
        TestGame.NoErrors();
    }
}
