using System;
using System.Linq;
using MelonLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AOTPack.Tests;

// What the hook and gas tests share: the level with an ODM sword held, and what a player sees of it.
static class Play
{
    // The hit point straight ahead of the right controller on the wall.
    public static readonly Vector3 Wall = new(0.25f, 1.2f, 20f);

    // An ODM sword in the right hand; one frame has run, so the mod has found the rig and its parts.
    public static Level Armed(Action<Level> extra = null)
    {
        var level = Level.Start(l =>
        {
            Level.Hold(l.Rig.physicsRig.rightHand, Level.Item("ODM Sword", "Test.ODMSword"));
            extra?.Invoke(l);
        });
        Loader.Frame();
        return level;
    }

    // Holds the trigger until the hook has flown there and locked.
    public static void Hook(Level level, int frames = 60)
    {
        level.Right.SetTrigger(true);
        Loader.Frames(frames);
    }

    // Every body of the rig set moving at v, as a shove would.
    public static void Shove(Level level, Vector3 v)
    {
        foreach (Rigidbody rb in level.Rig.GetComponentsInChildren<Rigidbody>()) rb.velocity = v;
    }

    // The shown cable pieces, each as its mesh's start and end along the cable.
    public static (Vector3 a, Vector3 b)[] Cable() => Object.FindObjectsOfType<Transform>()
        .Where(t => t.name == "ODMGear_CableSegment").Select(t => t.GetChild(0))
        .Select(p => (p.TransformPoint(new Vector3(0f, 0f, -0.5f)), p.TransformPoint(new Vector3(0f, 0f, 0.5f)))).ToArray();

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");
}

// Job 3: the ODM hook.
public class HookTests
{
    [Fact]
    public void TheTriggerHeldTowardAWallHooksReelsWithinTheRopeAndLetsGo()
    {
        Level level = Play.Armed();
        Transform hook = level.Part("ODM_Hook_R");
        Vector3 origin = level.Part("ODM_Origin_R").position;
        Assert.False(hook.gameObject.activeSelf);
        level.Right.SetTrigger(true);
        Loader.Frame();
        Assert.True(hook.gameObject.activeSelf);
        Assert.Equal(40f / 90f, Vector3.Distance(origin, hook.position), 3);
        Assert.True(Vector3.Angle(hook.position - origin, Play.Wall - origin) < 0.01f);

        // In flight the cable's pieces run joint to joint from the origin to the hook, sagging below the chord.
        Loader.Frames(20);
        var cable = Play.Cable();
        Assert.True(cable.Length >= 3);
        Play.Near(origin, cable[0].a);
        for (int i = 1; i < cable.Length; i++) Play.Near(cable[i - 1].b, cable[i].a, 0.06f);
        Play.Near(hook.position, cable[^1].b, 0.06f);
        Vector3 mid = cable[cable.Length / 2].a;
        Assert.True(mid.y < Mathf.Lerp(origin.y, hook.position.y, Vector3.Distance(origin, mid) / Vector3.Distance(origin, hook.position)) - 0.1f);

        Loader.Frames(30);
        Play.Near(Play.Wall, hook.position, 0.001f);
        float start = Vector3.Distance(level.Pelvis.position, Play.Wall), last = start;
        for (int i = 0; i < 60; i++)
        {
            Loader.Frame();
            float d = Vector3.Distance(level.Pelvis.position, Play.Wall);
            Assert.True(d <= last + 1e-4f);
            last = d;
        }
        Assert.True(last < start - 3f);

        // Shoved away, the rope gives no more than one physics step of travel and pulls the player back.
        Play.Shove(level, new Vector3(0f, 0f, -20f));
        float furthest = 0f;
        for (int i = 0; i < 20; i++)
        {
            Loader.Frame();
            furthest = Mathf.Max(furthest, Vector3.Distance(level.Pelvis.position, Play.Wall));
        }
        Assert.True(furthest <= last + 20f * Time.fixedDeltaTime + 0.01f, "went " + (furthest - last));
        Assert.True(Vector3.Distance(level.Pelvis.position, Play.Wall) < last);

        level.Right.SetTrigger(false);
        Loader.Frame();
        Assert.False(hook.gameObject.activeSelf);
        Assert.Empty(Play.Cable());

        // Aimed at a wall beyond range: no line.
        TestGame.Setting<float>("MaxRange").Value = 15f;
        Play.Hook(level, 10);
        Assert.False(hook.gameObject.activeSelf);
        Assert.Empty(Play.Cable());
        TestGame.NoErrors();
    }

    // The cast skips the player's own bodies and the held item but stops at anything else.
    [Fact]
    public void TheCastSkipsThePlayerAndTheHeldItemOnly()
    {
        Level level = Play.Armed(l =>
        {
            Transform guard = Level.Empty("Guard", l.Rig.physicsRig.rightHand.m_CurrentAttachedGO.transform, new Vector3(0f, 0f, 0.6f));
            guard.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            l.Rig.physicsRig.leftHand.transform.position = new Vector3(0.25f, 1.2f, 2f);
            Level.Box("Post", new Vector3(0.25f, 1.2f, 10f), Vector3.one);
        });
        Play.Hook(level, 30);
        Play.Near(new Vector3(0.25f, 1.2f, 9.5f), level.Part("ODM_Hook_R").position, 0.001f);
    }

    // AimYaw turns the cast right and AimPitch up, about the controller's own axes.
    [Fact]
    public void TheAimOffsetsTurnTheCastRightAndUp()
    {
        Level level = Play.Armed();
        TestGame.Setting<float>("AimYawDegrees").Value = 10f;
        TestGame.Setting<float>("AimPitchDegrees").Value = 5f;
        Play.Hook(level);
        float ahead = Play.Wall.z - level.Right.transform.position.z, x = ahead * MathF.Tan(10f * Mathf.Deg2Rad);
        float y = MathF.Sqrt(ahead * ahead + x * x) * MathF.Tan(5f * Mathf.Deg2Rad);
        Play.Near(new Vector3(0.25f + x, 1.2f + y, 20f), level.Part("ODM_Hook_R").position);
    }

    // A hook in a loose body: the hook rides on it, the rope shares its pull between player and body
    // by their masses (momentum kept), and the body going away lets go.
    [Fact]
    public void ARopeOnALooseBodySplitsThePullByMassAndLetsGoWhenItGoes()
    {
        Rigidbody crate = null;
        Level level = Play.Armed(l =>
        {
            crate = Level.Box("Crate", new Vector3(0.25f, 1.2f, 10f), Vector3.one).gameObject.AddComponent<Rigidbody>();
            crate.useGravity = false;
            crate.mass = 26f;
        });
        TestGame.Setting<float>("ReelAcceleration").Value = 0f;
        Play.Hook(level, 30);
        var ph = level.Rig.physicsRig;
        float player = new[] { ph.torso._pelvisRb, ph.torso._spineRb, ph.torso._chestRb, ph.torso._headRb, ph.rbKnee, ph.rbFeet }.Sum(b => b.mass);
        Play.Shove(level, new Vector3(0f, 0f, -5f));
        Loader.Frame(Time.fixedDeltaTime);
        Loader.Frame(Time.fixedDeltaTime);
        float dPlayer = level.Pelvis.velocity.z + 5f, dCrate = crate.velocity.z;
        Assert.True(dPlayer > 1f && dCrate < -1f);
        Assert.Equal(0f, player * dPlayer + crate.mass * dCrate, tolerance: 0.5f);

        Loader.Frames(20);
        Transform hook = level.Part("ODM_Hook_R");
        Play.Near(crate.transform.TransformPoint(new Vector3(0f, 0f, -0.5f)), hook.position, 0.02f);
        Object.Destroy(crate.gameObject);
        Loader.Frame();
        Assert.False(hook.gameObject.activeSelf);
        Assert.Empty(Play.Cable());
    }

    // The reel pulls up to ReelSpeed, and not at all inside StopDistance.
    [Fact]
    public void TheReelStopsAtReelSpeedAndInsideStopDistance()
    {
        Level level = Play.Armed();
        Play.Hook(level);
        float fastest = 0f;
        for (int i = 0; i < 90; i++)
        {
            Loader.Frame();
            fastest = Mathf.Max(fastest, Vector3.Dot(level.Pelvis.velocity, (Play.Wall - level.Pelvis.position).normalized));
        }
        Assert.InRange(fastest, 15.5f, 16f + 25f * Time.fixedDeltaTime + 0.02f);

        level = Play.Armed();
        TestGame.Setting<float>("StopDistance").Value = 25f;
        Play.Hook(level, 90);
        Assert.True(level.Part("ODM_Hook_R").gameObject.activeSelf);
        Assert.Equal(Vector3.zero, level.Pelvis.velocity);
    }

    // Without a template child the rope itself is stretched from the origin to the hook, in world length
    // whatever the avatar's scale.
    [Fact]
    public void ARopeWithoutATemplateIsStretchedToTheHook()
    {
        Level level = Play.Armed(l =>
        {
            Object.Destroy(Level.Find(l.Rig.avatar.transform, "ODM_Rope_R").GetChild(0).gameObject);
            l.Rig.avatar.transform.localScale = Vector3.one * 2f;
        });
        Play.Hook(level);
        Transform rope = level.Part("ODM_Rope_R"), hook = level.Part("ODM_Hook_R");
        Vector3 origin = level.Part("ODM_Origin_R").position;
        Assert.True(rope.gameObject.activeSelf);
        Assert.Empty(Play.Cable());
        Play.Near(origin, rope.position);
        Play.Near(hook.position, origin + rope.forward * rope.lossyScale.z);
    }

    // With an undressed avatar the parts of an ODMFord item serve.
    [Fact]
    public void AnOdmFordItemLendsItsPartsToAnUndressedAvatar()
    {
        GameObject ford = null;
        Level level = Level.Start(l =>
        {
            l.Rig.SwapAvatar("Plain");
            Level.Hold(l.Rig.physicsRig.rightHand, Level.Item("ODM Sword", "Test.ODMSword"));
            ford = Level.Item("Gear", "Test.ODMFord");
            ford.transform.position = new Vector3(3f, 0f, 0f);
            Level.Dress(ford.transform);
        });
        Loader.Frame();
        Play.Hook(level, 1);
        Transform hook = Level.Find(ford.transform, "ODM_Hook_R");
        Vector3 origin = Level.Find(ford.transform, "ODM_Origin_R").position;
        Assert.True(hook.gameObject.activeSelf);
        Assert.Equal(40f / 90f, Vector3.Distance(origin, hook.position), 3);
    }
}
