/*
 * Drives the body flip through the loader: tests build a level, usually through Airborne, set the
 * right stick, step frames and read the physics rig. A flip in progress shows as ball locomotion
 * off with the torso and both legs shut down, and its end shows as ball locomotion back on. Log
 * lines are checked by their exact text.
 */
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace AOTPack.Tests;

// Job 13: body flips with the right stick.
public class BodyFlipTests
{
    // The player off the ground (a floor below) holding an ODM sword in the right hand.
    static Level Airborne(System.Action<Level> extra = null)
    {
        var l = Level.Start(extra);
        Level.Hold(l.Rig.physicsRig.rightHand, Level.Item("Sword", "Test.ODMSword"));
        // Grounded is cleared before the 15 frames; WhenAFlipMayStart shows that 5 airborne frames
        // are too few for a flip to start.
        l.Rig.physicsRig.physG.isGrounded = false;
        Loader.Frames(15);
        return l;
    }

    [Fact]
    public void TheStickUpInTheAirFlipsTheBodyAndLetGoNearTheFloorStandsItUp()
    {
        var l = Airborne();
        PhysicsRig phys = l.Rig.physicsRig;
        Transform head = phys.m_head, camera = ((OpenControllerRig)l.Rig.controllerRig).m_head;
        // Measured before the flip, so the roll can be held to 90 to 115 percent of this distance.
        float reach = Vector3.Distance(head.position, l.Pelvis.position);
        l.Right.Stick = new Vector2(0f, 1f);
        Loader.Frames(30);
        Assert.True(phys.torso.shutdown && phys.legsPhysical && phys.legLf.shutdown && phys.legRt.shutdown);
        Assert.False(phys.ballLocoEnabled);
        // Rolled forward about the pelvis: the head went ahead and down, at about the same reach.
        Vector3 up = head.position - l.Pelvis.position;
        Assert.True(up.z > 0.4f && Vector3.Angle(up, Vector3.up) > 45f);
        Assert.InRange(up.magnitude, reach * 0.9f, reach * 1.15f);
        // The controller rig's head follows the physical head to within 1 cm and 1 degree.
        Assert.True(Vector3.Distance(camera.position, head.position) < 0.01f);
        Assert.True(Vector3.Angle(camera.forward, head.forward) < 1f && Vector3.Angle(camera.up, head.up) < 1f);

        // Let go: turned up, then handed back to the rig (whose motors the stand-in lacks).
        l.Right.Stick = Vector2.zero;
        // Waits at most 120 frames and stops once ball locomotion is back, so the checks below see
        // the state at the hand-back.
        for (int i = 0; i < 120 && !phys.ballLocoEnabled; i++) Loader.Frame();
        Assert.False(phys.torso.shutdown);
        Assert.True(Vector3.Angle(head.position - l.Pelvis.position, Vector3.up) < 20f);
        Assert.True(Vector3.Angle(l.Rig.controllerRig.transform.up, Vector3.up) < 0.1f);   // the view stood up
        TestGame.NoErrors();
    }

    /// <summary>
    /// The labels are matched as exact text below. Both grounded labels set isGrounded through
    /// StartsWith, and only "grounded, allowed" turns BodyFlipOnGround on. Ball locomotion off 3
    /// frames after the stick moves counts as a flip.
    /// </summary>
    [Theory]
    [InlineData("airborne", true)]
    [InlineData("grounded", false)]
    [InlineData("grounded, allowed", true)]
    [InlineData("just left the ground", false)]
    [InlineData("no gear", false)]
    [InlineData("disabled", false)]
    [InlineData("seated", false)]
    [InlineData("already ragdolled", false)]
    [InlineData("inside the dead zone", false)]
    [InlineData("sideways only", false)]
    public void WhenAFlipMayStart(string state, bool flips)
    {
        var l = Level.Start();
        PhysicsRig phys = l.Rig.physicsRig;
        if (state != "no gear") Level.Hold(phys.rightHand, Level.Item("Sword", "Test.ODMSword"));
        phys.physG.isGrounded = state.StartsWith("grounded");
        TestGame.Setting<bool>("BodyFlipOnGround").Value = state == "grounded, allowed";
        TestGame.Setting<bool>("BodyFlipEnabled").Value = state != "disabled";
        if (state == "seated") l.Rig.activeSeat = new GameObject("Seat").AddComponent<Seat>();
        if (state == "already ragdolled") phys.torso.shutdown = true;
        Loader.Frames(state == "just left the ground" ? 5 : 15);
        // 0.19 lies just inside the 0.2 dead zone; a stick pushed fully sideways is outside the
        // dead zone but must still not start a flip.
        l.Right.Stick = state == "inside the dead zone" ? new Vector2(0f, 0.19f) : state == "sideways only" ? new Vector2(1f, 0f) : new Vector2(0f, 1f);
        Loader.Frames(3);
        Assert.Equal(flips, !phys.ballLocoEnabled);
        TestGame.NoErrors();
    }

    // Past the dead zone (0.2) the stick is re-ranged to the rim: 0.6 asks half of BodyFlipMaxSpeed.
    [Theory]
    [InlineData(0f, 0.6f, 180f, 0f)]
    [InlineData(0f, -1f, -360f, 0f)]
    [InlineData(1f, 0.6f, 180f, 180f)]
    public void TheStickSetsTheRollAndTurnRates(float x, float y, float roll, float turn)
    {
        var l = Airborne();
        l.Right.Stick = new Vector2(x, y);
        Loader.Frames(30);
        // Turn is the part of the angular velocity along the pelvis-to-head line, and roll is the
        // rest, signed by its x part. Both are in degrees per second.
        Vector3 w = l.Pelvis.angularVelocity * Mathf.Rad2Deg, up = (l.Rig.physicsRig.m_head.position - l.Pelvis.position).normalized;
        Assert.Equal(turn, Vector3.Dot(w, up), 0);
        Assert.Equal(roll, Mathf.Sign(w.x) * Vector3.ProjectOnPlane(w, up).magnitude, 0);
    }

    [Theory]
    [InlineData(true, "something else restored the rig")]
    [InlineData(false, "something else ragdolled or restored the torso")]
    public void AFlipIsDroppedWhenSomethingElseRestoresTheRig(bool ballLoco, string why)
    {
        var l = Airborne();
        l.Right.Stick = new Vector2(0f, 1f);
        Loader.Frames(10);
        // Restores the body from outside the flip, either by turning ball locomotion on or by
        // un-shutting only the torso; each case logs its own reason.
        if (ballLoco) l.Rig.physicsRig.EnableBallLoco(); else l.Rig.physicsRig.torso.shutdown = false;
        Loader.Frames(2);
        Transform camera = l.Rig.controllerRig.transform;
        Quaternion pose = camera.rotation;
        Loader.Frames(10);
        Assert.Contains("[AOTPack] Flip dropped: " + why, Loader.Log);
        Assert.Equal(pose, camera.rotation);   // no longer following the head
        Assert.DoesNotContain(Loader.Log, s => s.Contains("Flip ended"));
        TestGame.NoErrors();
    }

    [Fact]
    public void LetGoHighAboveTheFloorTheBodyIsHeldStillUntilItComesNearIt()
    {
        var l = Airborne(x => x.Rig.transform.position = new Vector3(0f, 5f, 0f));
        l.Right.Stick = new Vector2(0f, 1f);
        Loader.Frames(20);
        l.Right.Stick = Vector2.zero;
        Loader.Frames(60);
        Assert.False(l.Rig.physicsRig.ballLocoEnabled);
        // High above the floor, letting go leaves the pelvis with exactly zero spin, and the rig
        // is not handed back until the floor is near.
        Assert.Equal(Vector3.zero, l.Pelvis.angularVelocity);
        l.Rig.transform.position -= new Vector3(0f, 5f, 0f);
        Loader.Frames(60);
        Assert.True(l.Rig.physicsRig.ballLocoEnabled);
    }

    [Fact]
    public void AFlipThatCannotStartIsLoggedOnce()
    {
        var l = Airborne();
        // Without the left leg no flip can start, and ten frames of trying must log exactly one
        // warning.
        l.Rig.physicsRig.legLf = null;
        l.Right.Stick = new Vector2(0f, 1f);
        Loader.Frames(10);
        Assert.Single(Loader.Log, s => s.StartsWith("[AOTPack] [Warning] Couldn't start a flip"));
        TestGame.NoErrors();
    }
}
