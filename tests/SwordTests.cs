/*
 * Plays the ODM sword through the loader: Armed builds a level with the sword held by its grip in
 * the right hand. Tests then move the sword, press B and step frames or game time, checking its
 * children by name, colliders, one-shot sounds and spawned objects. A single tap acts once the
 * 0.25 s double-tap window passes: it drops drawn blades, or fires spears and then detonates them.
 * Two quick taps flip the sword about its grip. The fields carry each test's sword, level and
 * targets between helpers and asserts.
 */
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace AOTPack.Tests;

// Jobs 5-7: sword blades, reverse grip and thunder spears, played through the loader.
public class SwordTests
{
    GameObject sword;
    Level level;

    // A level with an ODM sword held in the right hand by its grip.
    Level Armed(System.Action<Level> extra = null)
    {
        level = Level.Start(l => { sword = SwordKit.Sword(); extra?.Invoke(l); });
        Hand hand = level.Rig.physicsRig.rightHand;
        Level.Hold(hand, sword);
        hand.AttachedReceiver = sword.GetComponentInChildren<Grip>();
        Loader.Frames(2);
        return level;
    }

    Transform Of(string name) => Level.Find(sword.transform, name);

    /// <summary>
    /// Sums one-shot clips over every AudioSource with this name, so a sound played from several
    /// sources still counts each time.
    /// </summary>
    static int Shots(string source) =>
        Object.FindObjectsOfType<AudioSource>().Where(s => s.name == source).Sum(s => s.OneShots.Count);

    /// <summary>
    /// Presses B, then steps after frames. Tap() followed by Tap(30) is a double tap, while a
    /// single Tap(23) or Tap(30) lets the 0.25 s window pass.
    /// </summary>
    void Tap(int after = 1) => Level.Press(level.Right.SetB, after);

    static void Until(float time) { while (Time.time < time) Loader.Frame(); }

    // The handle goes into the right blade box and stays there.
    void Draw()
    {
        // Shifts the whole sword by the handle-to-box offset, so the handle lands on the right
        // blade box's centre.
        sword.transform.position += level.Part("Blade_Box_R").position - Of("ODM_Handle").position;
        Loader.Frames(4);
    }

    [Fact]
    public void Job5_BladeBoxDrawsBlades_SingleTapDropsThemAsDebris()
    {
        Armed();
        TestGame.Setting<float>("DebrisLifetime").Value = 3f;
        Assert.False(Of("ODM_Blade_1").gameObject.activeSelf);
        Draw();
        for (int i = 1; i <= 3; i++) Assert.True(Of("ODM_Blade_" + i).gameObject.activeInHierarchy);
        var stab = Of("Stab").GetComponent<BoxCollider>();
        foreach (var box in new[] { stab, Of("Slash").GetComponent<BoxCollider>() })
        {
            Assert.True(box.enabled);
            Assert.Equal(0.6f, box.size.y, 3);   // from the stub to the last chunk's tip
            Assert.Equal(0.35f, box.center.y, 3);
        }
        Assert.Equal(1, Shots("ODMGear_BladeDrawSfx"));

        Tap(23);   // the tap acts once the 0.25 s double-tap window has passed
        float dropped = Time.time;
        Assert.False(Of("ODM_Blade_1").gameObject.activeSelf);
        Assert.False(stab.enabled);
        var bundles = Object.FindObjectsOfType<Rigidbody>().Where(r => r.name == "ODMGear_BladeBundle").ToArray();
        GameObject debris = Assert.Single(bundles).gameObject;
        float y = debris.transform.position.y;
        Collider piece = debris.GetComponentInChildren<Collider>(), pelvis = level.Pelvis.GetComponent<Collider>();
        Assert.True(Physics.GetIgnoreCollision(piece, Of("Grip").GetComponent<Collider>()));
        Assert.True(Physics.GetIgnoreCollision(piece, pelvis));
        // Checks both sides of 1.5 s: the debris still ignores the pelvis at 1.45 s and collides
        // with it again by 1.55 s.
        Until(dropped + 1.45f);
        Assert.True(debris.transform.position.y < y - 5f);   // falls (nothing stops it here)
        Assert.True(Physics.GetIgnoreCollision(piece, pelvis));
        Until(dropped + 1.55f);
        Assert.False(Physics.GetIgnoreCollision(piece, pelvis));
        // With DebrisLifetime at 3, the bundle still exists at 2.95 s and is gone by 3.05 s; a
        // destroyed Unity object compares equal to null.
        Until(dropped + 2.95f);
        Assert.True(debris != null);
        Until(dropped + 3.05f);
        Assert.True(debris == null);
        TestGame.NoErrors();
    }

    [Fact]
    public void Job6_TwoQuickTapsTurnTheSwordAboutItsGrip_TwoMoreTurnItBack()
    {
        Armed();
        Transform blade = Of("Blade"), zone = Of("ThunderSpearZone"), grip = Of("Grip");
        Vector3 g = grip.position, b = blade.position, z = zone.position;
        // Two taps inside the window make a flip, and 30 frames pass before the checks.
        Tap(); Tap(30);
        Assert.Equal(g, grip.position);
        Assert.True((blade.position - (2f * g - b)).magnitude < 1e-4f);          // 180 degrees about the sword's z
        // A half turn about z through the grip mirrors y about the grip's height and keeps z; the
        // zone's x is expected to stay unchanged too.
        Assert.True((zone.position - new Vector3(z.x, 2f * g.y - z.y, z.z)).magnitude < 1e-4f);
        Assert.True(Vector3.Dot(blade.up, Vector3.down) > 0.999f);
        Assert.True(Of("ODM_Blade_1").gameObject.activeSelf == false);           // a flip is no action press
        Tap(); Tap(30);
        Assert.True((blade.position - b).magnitude < 1e-4f);
        Assert.True(Vector3.Dot(blade.up, Vector3.up) > 0.999f && Vector3.Dot(blade.forward, Vector3.forward) > 0.999f);
        Assert.True((zone.position - z).magnitude < 1e-4f);
        TestGame.NoErrors();
    }

    AIBrain npc;
    ObjectDestructible prop;
    Rigidbody loose;

    // An NPC, a breakable crate and a loose barrel a few metres before the wall the spears hit, off
    // their path.
    void Targets(Level l)
    {
        // The NPC, crate and barrel stand 2 m to either side, between z 16 and 18. The barrel has
        // no gravity, so only the blast moves it.
        npc = AIBrain.Build("NPC", new Vector3(2f, 0f, 17f), 100f);
        prop = Level.Box("Crate", new Vector3(-2f, 0.5f, 18f), Vector3.one).gameObject.AddComponent<ObjectDestructible>();
        loose = Level.Box("Barrel", new Vector3(-2f, 0.5f, 16f), Vector3.one).gameObject.AddComponent<Rigidbody>();
        loose.useGravity = false;
    }

    // A spear item in the left hand, held inside the sword's spear zone.
    GameObject SpearItem(string barcode) => SwordKit.Spears(level.Rig.physicsRig.leftHand, sword, barcode);

    [Fact]
    public void Job7_X3LoadsThreeSpears_BFiresThem_BAgainBlowsThemUpAtTheWall()
    {
        Armed(Targets);
        // The X3 item fills all three slots, is used up within two frames and clicks once.
        GameObject item = SpearItem("Test.ThunderSpearItemX3");
        Loader.Frames(2);
        Assert.True(item == null);
        foreach (string slot in new[] { "Primary", "Secondary", "Third" }) Assert.True(Of(slot).gameObject.activeSelf);
        Assert.Equal(1, Shots("ODMGear_ThunderClickSfx"));

        // A single tap fires everything loaded: the primary slot empties, one launch sound plays
        // and three wires appear.
        Tap(30);
        Assert.False(Of("Primary").gameObject.activeSelf);
        Assert.Equal(1, Shots("ODMGear_ThunderLaunchSfx"));
        Assert.Equal(3, Level.Named("ODMGear_SpearWire").Length);
        // After 40 frames, the spears are parented to the wall and spread more than 0.5 m apart,
        // with their wires still present.
        Loader.Frames(40);
        var spears = Level.Named("ODMGear_ThunderSpear");
        Assert.Equal(3, spears.Length);
        Assert.All(spears, s => Assert.Same(level.Wall, s.transform.parent));
        Assert.True(Vector3.Distance(spears[0].transform.position, spears[1].transform.position) > 0.5f);   // fanned out
        Assert.Equal(3, Level.Named("ODMGear_SpearWire").Length);
        Assert.False(npc.isDead);

        // The wires go at once. The blast waits out the 0.35 s default prime delay and arrives
        // within the next 30 frames.
        Tap(30);
        Assert.False(npc.isDead);   // primed: blinking for the prime delay
        Assert.Empty(Level.Named("ODMGear_SpearWire"));
        Loader.Frames(30);
        Assert.Empty(Level.Named("ODMGear_ThunderSpear"));
        Assert.True(npc.isDead);
        Assert.True(prop.isBroken);
        // The blast at the wall is farther along z than the barrel at 16, so it pushes the barrel
        // towards −z.
        Assert.True(loose.velocity.z < -1f);
        Assert.NotEmpty(Level.Named("ODMGear_BlastFire"));
        Assert.NotEmpty(Level.Named("ODMGear_BlastRing"));
        Assert.NotEmpty(Level.Named("ODMGear_BlastSmoke"));
        Assert.Equal(1, Shots("ODMGear_BlastSfx3D"));   // three blasts together sound once
        TestGame.NoErrors();
    }

    // Settings "Name=value;..." (bools or floats).
    static void Set(string settings)
    {
        // RemoveEmptyEntries makes an empty string change nothing. A value that parses as a bool
        // sets a bool setting; anything else sets a float.
        foreach (string kv in settings.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] p = kv.Split('=');
            if (bool.TryParse(p[1], out bool b)) TestGame.Setting<bool>(p[0]).Value = b;
            else TestGame.Setting<float>(p[0]).Value = float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    // One spear fired into a post 4 m ahead (blast at (0.2, 1.15, 3.45), 3.3 m from the player),
    // the crate 2 m from the blast, the NPC 3.3 m away behind a shield.
    [Theory]
    [InlineData("", true, 0f, 100f)]
    [InlineData("ThunderSpearDamage=100;ThunderSpearFalloff=1", false, 33.33f, 100f)]
    [InlineData("ThunderSpearThroughWalls=false", false, 0f, 100f)]
    [InlineData("ThunderSpearKillsNpcs=false;ThunderSpearBreaksObjects=false;ThunderSpearHurtsPlayer=true", false, 100f, 0f)]
    public void Blast_FallsOffShieldedByWallsAndHurtsOnlyWhomItMay(string settings, bool npcDead, float crate, float player)
    {
        // Worked: by default, 1000 damage without falloff breaks the crate and kills the NPC
        // through the shield, but spares the player. With 100 damage and falloff 1 over the 6 m
        // radius, the crate 2 m away takes 100 × (1 − 2/6) = 66.67 and keeps 33.33. With walls
        // blocking, the shield saves the NPC. The last row hurts only the player, down to 0.
        Armed(l =>
        {
            Level.Box("Post", new Vector3(0f, 1f, 4.5f), new Vector3(2f, 2f, 1f));
            Level.Box("Shield", new Vector3(1.8f, 1f, 3.45f), new Vector3(0.2f, 4f, 4f));
            npc = AIBrain.Build("NPC", new Vector3(3.5f, 0f, 3.45f), 100f);
            prop = Level.Box("Crate", new Vector3(-2.3f, 1.15f, 3.45f), Vector3.one).gameObject.AddComponent<ObjectDestructible>();
        });
        Set(settings);
        SpearItem("Test.ThunderSpearItem");
        Loader.Frames(2);
        // One tap fires, and 30 frames let the spear reach the post; the second tap detonates, and
        // 60 frames cover the prime delay.
        Tap(30); Tap(60);
        Assert.Equal(npcDead, npc.isDead);
        Assert.Equal(crate, prop.health, 1);
        Assert.Equal(player, level.Rig.GetComponent<Player_Health>().curr_Health, 1);
        Assert.Equal(player < 100f, level.Pelvis.velocity.sqrMagnitude > 0f);
        TestGame.NoErrors();
    }

    [Fact]
    public void SpearSlots_LoadLowestFreeFirst_OnlyInsideTheZone_AndAFullSwordLeavesTheItem()
    {
        Armed();
        bool[] Loaded() => new[] { "Primary", "Secondary", "Third" }.Select(n => Of(n).gameObject.activeSelf).ToArray();
        GameObject outside = SpearItem("Test.ThunderSpearItemX3");
        outside.transform.position += Vector3.forward * 0.3f;
        Loader.Frames(6);
        Assert.True(outside != null);
        Assert.Equal(new[] { false, false, false }, Loaded());
        // Each item loads into the lowest free slot. An X3 item with only one slot free fills that
        // slot and is still used up, and once the sword is full a further item stays in the hand.
        // The three clicks are one per item that loaded.
        GameObject one = SpearItem("Test.ThunderSpearItem");
        Loader.Frames(6);
        Assert.True(one == null);
        Assert.Equal(new[] { true, false, false }, Loaded());
        SpearItem("Test.ThunderSpearItem");
        Loader.Frames(6);
        Assert.Equal(new[] { true, true, false }, Loaded());
        GameObject x3 = SpearItem("Test.ThunderSpearItemX3");
        Loader.Frames(6);
        Assert.True(x3 == null);
        Assert.Equal(new[] { true, true, true }, Loaded());
        GameObject spare = SpearItem("Test.ThunderSpearItem");
        Loader.Frames(6);
        Assert.True(spare != null);
        Assert.Equal(3, Shots("ODMGear_ThunderClickSfx"));
    }

    [Fact]
    public void BladeBox_IsEnlarged_DrawsOncePerEntry_AndDroppingFreesWhatTheBladeImpaled()
    {
        Armed(Targets);
        Transform box = level.Part("Blade_Box_R");
        Vector3 held = sword.transform.position;
        // 0.2 m above the box's centre: outside its 0.3 m height, inside the 0.45 m it is enlarged to
        sword.transform.position += box.position + Vector3.up * 0.2f - Of("ODM_Handle").position;
        Loader.Frames(4);
        Assert.True(Of("ODM_Blade_1").gameObject.activeSelf);
        Assert.True((Of("StabTip").position - Of("Blade").TransformPoint(new Vector3(0f, 0.65f, 0f))).magnitude < 1e-4f);
        // Stabbing the barrel with the first stab point joins it to the sword with a
        // ConfigurableJoint, which the drop must remove.
        Of("Blade").GetComponent<StabSlash>().stabPoints[0].Stab(loose);
        Assert.NotNull(sword.GetComponent<ConfigurableJoint>());
        Tap(30);
        Assert.True(sword.GetComponent<ConfigurableJoint>() == null);
        Assert.False(Of("ODM_Blade_1").gameObject.activeSelf);   // still in the box: no second draw
        Vector3 inBox = sword.transform.position;
        // Out of the box and back in: only a fresh entry draws again, which gives the second draw
        // sound.
        sword.transform.position = held;
        Loader.Frames(4);
        sword.transform.position = inBox;
        Loader.Frames(4);
        Assert.True(Of("ODM_Blade_1").gameObject.activeSelf);
        Assert.Equal(2, Shots("ODMGear_BladeDrawSfx"));
    }

    // SwordFlipAxis 0 turns about the sword's x; 1 runs along the blade, so z is used instead.
    [Theory]
    [InlineData(0f, -0.1f)]
    [InlineData(1f, 0.1f)]
    public void Flip_AxisAlongTheBladeIsSwappedForOneAcross(float axis, float zoneZ)
    {
        Armed();
        TestGame.Setting<float>("SwordFlipAxis").Value = axis;
        Tap(); Tap(30);
        // Worked: the zone starts at the sword's local (0, −0.05, 0.1). A half turn about x gives
        // (0, 0.05, −0.1) and one about z gives (0, 0.05, 0.1), so axis 1 acts as z.
        Vector3 zone = sword.transform.InverseTransformPoint(Of("ThunderSpearZone").position);
        Assert.True((zone - new Vector3(0f, 0.05f, zoneZ)).magnitude < 1e-4f);
    }

    [Fact]
    public void Flip_NeedsTheHandOnAGrip()
    {
        Armed();
        level.Rig.physicsRig.rightHand.AttachedReceiver = null;
        Vector3 zone = Of("ThunderSpearZone").position;
        Tap(); Tap(30);
        Assert.Equal(zone, Of("ThunderSpearZone").position);
    }

    // The auto-fuse sets off a stuck spear by itself; a spear that hits nothing goes off 120 m out;
    // aimed by the controller, a spear on a sword turned backwards still flies ahead.
    [Theory]
    [InlineData("ThunderSpearAutoFuse=1.5", false)]
    [InlineData("", true)]
    [InlineData("ThunderSpearAimController=true", true)]
    public void Spear_AutoFuse_RangeAndControllerAim(string settings, bool backwards)
    {
        Armed(Targets);
        Set(settings);
        if (backwards) sword.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        SpearItem("Test.ThunderSpearItem");
        Loader.Frames(2);
        Tap(30);
        // At the default speed of 45, a miss covers 120 m in about 2.67 s, which fits in this 2.9
        // s wait, and so does a 1.5 s auto-fuse.
        Until(Time.time + 2.9f);
        var fire = Level.Named("ODMGear_BlastSmoke");
        // Aimed by the controller, the spear from the backwards sword still sticks in the wall
        // ahead and, with no auto-fuse, never goes off.
        if (settings == "ThunderSpearAimController=true")
        {
            Assert.Empty(fire);
            Assert.Same(level.Wall, Assert.Single(Level.Named("ODMGear_ThunderSpear")).transform.parent);
            return;
        }
        Vector3 at = Assert.Single(fire).transform.position;
        // The auto-fuse blows the stuck spear up at the wall, about z 19.45, killing the NPC at z
        // 17. A backwards miss goes off near z −119.5 and leaves the NPC alive.
        Assert.Equal(backwards ? -119.5f : 19.45f, at.z, 0);
        Assert.Equal(!backwards, npc.isDead);
    }
}
