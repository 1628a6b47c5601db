using System.Linq;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace AOTPack.Tests;

// Job 4: gas and steering.
public class GasTests
{
    static AudioSource GasLoop() => Object.FindObjectsOfType<AudioSource>().Single(s => s.name == "ODMGear_GasSfx");

    [Fact]
    public void AWithALineOutPushesAlongTheHeadAndLiftsItPlaysTheGasAndTheStickSteers()
    {
        Level level = Play.Armed();
        var ph = level.Rig.physicsRig;
        ph.m_head.rotation = Quaternion.LookRotation(Vector3.right);
        Play.Hook(level);
        float step = Time.fixedDeltaTime;

        // Frames of one physics step each. The stick pushed forward steers along the head's level forward.
        Vector3 v0 = level.Pelvis.velocity;
        level.Left.Stick = new Vector2(0f, 1f);
        Loader.Frames(5, step);
        Assert.Equal(14f * 5 * step, level.Pelvis.velocity.x - v0.x, tolerance: 0.05f);
        level.Left.Stick = Vector2.zero;

        // A is read on the frame's update, so the push starts one step later.
        v0 = level.Pelvis.velocity;
        level.Right.SetA(true);
        Loader.Frames(6, step);
        Vector3 dv = level.Pelvis.velocity - v0;
        Assert.Equal(30f * 5 * step, dv.x, tolerance: 0.05f);
        Assert.Equal(10f * 5 * step, dv.y, tolerance: 0.05f);
        Assert.Equal(level.Pelvis.velocity, ph.torso._headRb.velocity);
        Assert.Equal(level.Pelvis.velocity, ph.rbFeet.velocity);
        Assert.True(GasLoop().isPlaying && GasLoop().loop);

        level.Right.SetA(false);
        Loader.Frames(3);
        Assert.True(GasLoop().isPlaying && GasLoop().volume < 1f);
        Loader.Frames(10);
        Assert.False(GasLoop().isPlaying);
        TestGame.NoErrors();
    }

    // GasFollowsHead off aims the push with the right hand; lift comes only with a line, up to its cap.
    [Fact]
    public void GasAimsWithTheHandWhenAskedAndLiftsOnlyWithALineUpToTheCap()
    {
        Level level = Play.Armed(l => Level.Hold(l.Rig.physicsRig.leftHand, Level.Item("ODM Sword", "Test.ODMSword")));
        TestGame.Setting<bool>("GasFollowsHead").Value = false;
        TestGame.Setting<float>("LineGasMaxUpwardSpeed").Value = 1f;
        level.Right.transform.rotation = Quaternion.LookRotation(Vector3.right);
        level.Right.SetA(true);
        Loader.Frames(20);
        Vector3 v = level.Pelvis.velocity;
        Assert.True(v.x > 4f);
        Assert.Equal(0f, v.y, tolerance: 0.001f);
        Assert.Equal(0f, v.z, tolerance: 0.001f);

        Play.Shove(level, Vector3.zero);
        level.Right.transform.rotation = Quaternion.identity;
        level.Left.SetTrigger(true);
        Loader.Frames(30);
        Assert.True(level.Part("ODM_Hook_L").gameObject.activeSelf);
        Assert.InRange(level.Pelvis.velocity.y, 0.9f, 1f + 10f * Time.fixedDeltaTime + 0.1f);
    }

    // Steering needs a line or gas, ignores a stick inside the dead zone and adds nothing past 22 m/s.
    [Fact]
    public void SteeringHasADeadZoneACapAndNeedsALineOrGas()
    {
        Level level = Play.Armed();
        level.Right.SetA(true);
        level.Left.Stick = new Vector2(0.1f, 0f);
        Loader.Frames(20);
        Assert.Equal(0f, level.Pelvis.velocity.x);

        level.Left.Stick = new Vector2(1f, 0f);
        Loader.Frames(20);
        Assert.True(level.Pelvis.velocity.x > 2f);

        Play.Shove(level, new Vector3(23f, 0f, 0f));
        Loader.Frames(20);
        Assert.Equal(23f, level.Pelvis.velocity.x);

        level.Right.SetA(false);
        Loader.Frame();
        Play.Shove(level, Vector3.zero);
        Loader.Frames(20);
        Assert.Equal(Vector3.zero, level.Pelvis.velocity);
    }
}
