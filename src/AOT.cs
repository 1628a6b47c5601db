using System;
using MelonLoader;
using BoneLib.BoneMenu;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Network;

[assembly: MelonInfo(typeof(AOTPack.Main), "AOTPack", "1.0.0", "Bravavan")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace AOTPack;

internal static class OdmMenu
{
    /// <summary>
    /// Used as both menu bounds so the menu never clamps. Nothing here range-checks a value, so a
    /// negative range or speed can be entered and saved.
    /// </summary>
    private const float Unlimited = 1000000000f;

    /// <summary>
    /// Builds one float row bound to a preference entry. The row starts from the value the entry
    /// holds when the menu is built.
    /// </summary>
    private static void FloatSetting(Page page, string name, MelonPreferences_Entry<float> pref, float step)
    {
        page.CreateFloat(name, Color.white, pref.Value, step, -Unlimited, Unlimited, (Action<float>)delegate(float v)
        {
            // The entry is updated before saving, so the file holds the value just chosen.
            pref.Value = v;
            // This writes every preference on each step press. Holding a button to move a value
            // many steps means that many saves.
            MelonPreferences.Save();
        });
    }

    /// <summary>
    /// Builds the whole menu tree under one root page. Every control writes its entry and saves at
    /// once, so no separate apply step exists.
    /// </summary>
    public static void Build(Prefs p)
    {
        Page page = Page.Root.CreatePage("ODM Gear", new Color(0.3f, 0.8f, 1f));
        Page page2 = page.CreatePage("Hook", Color.white);
        FloatSetting(page2, "Hook Range (m)", p.MaxRange, 5f);
        FloatSetting(page2, "Hook Speed (m/s)", p.HookFlightSpeed, 5f);
        FloatSetting(page2, "Reel Speed", p.ReelSpeed, 1f);
        Page page3 = page.CreatePage("Aim", Color.white);
        FloatSetting(page3, "Aim Left / Right (deg)", p.AimYaw, 0.5f);
        FloatSetting(page3, "Aim Down / Up (deg)", p.AimPitch, 0.5f);
        Page page4 = page.CreatePage("AP Gun", Color.white);
        FloatSetting(page4, "Tap Time (s)", p.ApTapSeconds, 0.05f);
        FloatSetting(page4, "Knockback", p.ApKnockback, 1f);
        FloatSetting(page4, "Recoil (Hand Twist)", p.ApRecoilTwist, 0.5f);
        FloatSetting(page4, "Recoil Push (Body)", p.ApRecoil, 0.5f);
        page4.CreateBool("Bullet Hurts You", Color.white, p.ApHurtsPlayer.Value, (Action<bool>)delegate(bool v)
        {
            p.ApHurtsPlayer.Value = v;
            MelonPreferences.Save();
        });
        FloatSetting(page4, "Bullet Damage (%)", p.ApPelletDamage, 1f);
        page4.CreateBool("Muzzle Flash + Trail", Color.white, p.ApFx.Value, (Action<bool>)delegate(bool v)
        {
            p.ApFx.Value = v;
            MelonPreferences.Save();
        });
        FloatSetting(page4, "Flash Size", p.ApFlashSize, 0.25f);
        page4.CreateBool("Grapple Offset", Color.white, p.ApGrappleOffset.Value, (Action<bool>)delegate(bool v)
        {
            p.ApGrappleOffset.Value = v;
            MelonPreferences.Save();
        });
        FloatSetting(page4, "Grapple Yaw (deg)", p.ApGrappleYaw, 0.5f);
        FloatSetting(page4, "Grapple Pitch (deg)", p.ApGrapplePitch, 0.5f);
        page4.CreateBool("Crosshair", Color.white, p.ApCrosshair.Value, (Action<bool>)delegate(bool v)
        {
            p.ApCrosshair.Value = v;
            MelonPreferences.Save();
        });
        FloatSetting(page4, "Crosshair Size", p.ApCrosshairSize, 0.25f);
        FloatSetting(page4, "Blood Amount", p.ApBlood, 0.25f);
        Page page5 = page.CreatePage("Reverse Grip", Color.white);
        FloatSetting(page5, "Double-Tap Window (s)", p.FlipTapWindow, 0.05f);
        // The axis is a float and steps by 1. The menu does not limit it to 0, 1 or 2, and a
        // fractional saved value stays fractional.
        FloatSetting(page5, "Flip Axis (0 X, 1 Y, 2 Z)", p.FlipAxis, 1f);
        Page page6 = page.CreatePage("Body Flip", Color.white);
        page6.CreateBool("Enabled", Color.white, p.FlipEnabled.Value, (Action<bool>)delegate(bool v)
        {
            p.FlipEnabled.Value = v;
            MelonPreferences.Save();
        });
        page6.CreateBool("Flip On Ground Too", Color.white, p.FlipOnGround.Value, (Action<bool>)delegate(bool v)
        {
            p.FlipOnGround.Value = v;
            MelonPreferences.Save();
        });
        FloatSetting(page6, "Max Speed (deg/s)", p.FlipMaxSpeed, 30f);
        FloatSetting(page6, "Stick Deadzone", p.FlipDeadzone, 0.05f);
        FloatSetting(page6, "Response (deg/s2)", p.FlipResponse, 100f);
        FloatSetting(page6, "Turn Speed (deg/s)", p.FlipTurnSpeed, 30f);
        Page page7 = page.CreatePage("AP Gun S4", Color.white);
        FloatSetting(page7, "Magazine Size", p.S4MagSize, 1f);
        FloatSetting(page7, "Bullet Damage (%)", p.S4Damage, 1f);
        FloatSetting(page7, "Recoil (x)", p.S4Recoil, 0.1f);
        Page page8 = page.CreatePage("Line Physics", Color.white);
        page8.CreateBool("Real Rope", Color.white, p.RopePhysics.Value, (Action<bool>)delegate(bool v)
        {
            p.RopePhysics.Value = v;
            MelonPreferences.Save();
        });
        page8.CreateBool("AP Auto Reel", Color.white, p.ApAutoReel.Value, (Action<bool>)delegate(bool v)
        {
            p.ApAutoReel.Value = v;
            MelonPreferences.Save();
        });
        FloatSetting(page8, "Pull Ratio (m per m)", p.PullRatio, 0.5f);
        FloatSetting(page8, "Pull Lift", p.PullLift, 1f);
        FloatSetting(page8, "Pull Heaviness", p.PullResistance, 5f);
        Page page9 = page.CreatePage("Multiplayer", Color.white);
        page9.CreateBool("Share With Lobby", Color.white, p.NetSync.Value, (Action<bool>)delegate(bool v)
        {
            p.NetSync.Value = v;
            MelonPreferences.Save();
        });
        page9.CreateBool("Hurt Other Players", Color.white, p.NetDamage.Value, (Action<bool>)delegate(bool v)
        {
            p.NetDamage.Value = v;
            MelonPreferences.Save();
        });
        Page page10 = page.CreatePage("Thunder Spear", Color.white);
        Page page11 = page10.CreatePage("Flight + Thread", Color.white);
        FloatSetting(page11, "Flight Speed (m/s)", p.ThunderSpeed, 5f);
        FloatSetting(page11, "Spread When Several (deg)", p.ThunderSpread, 0.5f);
        FloatSetting(page11, "Prime Delay After Release (s)", p.ThunderPrime, 0.05f);
        FloatSetting(page11, "Auto Explode After Landing (s, 0 off)", p.ThunderAutoFuse, 0.5f);
        page11.CreateBool("Aim From Controller", Color.white, p.ThunderAimController.Value, (Action<bool>)delegate(bool v)
        {
            p.ThunderAimController.Value = v;
            MelonPreferences.Save();
        });
        Page page12 = page10.CreatePage("Blast", Color.white);
        FloatSetting(page12, "Radius (m)", p.ThunderRadius, 0.5f);
        // Steps by 100 because the value is a percentage: one press changes centre damage by a
        // full 100%.
        FloatSetting(page12, "Damage At Centre (%)", p.ThunderDamage, 100f);
        FloatSetting(page12, "Falloff To Edge (0 to 1)", p.ThunderFalloff, 0.1f);
        FloatSetting(page12, "Force (m/s)", p.ThunderForce, 1f);
        FloatSetting(page12, "Upward Throw", p.ThunderLift, 0.1f);
        page12.CreateBool("Through Walls", Color.white, p.ThunderThroughWalls.Value, (Action<bool>)delegate(bool v)
        {
            p.ThunderThroughWalls.Value = v;
            MelonPreferences.Save();
        });
        Page page13 = page10.CreatePage("Who It Hurts", Color.white);
        page13.CreateBool("Kills NPCs", Color.white, p.ThunderKillsNpcs.Value, (Action<bool>)delegate(bool v)
        {
            p.ThunderKillsNpcs.Value = v;
            MelonPreferences.Save();
        });
        page13.CreateBool("Kills Other Players", Color.white, p.ThunderKillsPlayers.Value, (Action<bool>)delegate(bool v)
        {
            p.ThunderKillsPlayers.Value = v;
            MelonPreferences.Save();
        });
        page13.CreateBool("Kills You", Color.white, p.ThunderHurtsPlayer.Value, (Action<bool>)delegate(bool v)
        {
            p.ThunderHurtsPlayer.Value = v;
            MelonPreferences.Save();
        });
        page13.CreateBool("Breaks Objects", Color.white, p.ThunderBreaksObjects.Value, (Action<bool>)delegate(bool v)
        {
            p.ThunderBreaksObjects.Value = v;
            MelonPreferences.Save();
        });
        Page page14 = page10.CreatePage("Look + Sound", Color.white);
        FloatSetting(page14, "Fireball Size (x)", p.ThunderVisualScale, 0.25f);
        FloatSetting(page14, "Explosion Volume (x)", p.ThunderVolume, 0.25f);
        Page page15 = page.CreatePage("Movement", Color.white);
        FloatSetting(page15, "Steer Strength", p.SteerAccel, 1f);
        FloatSetting(page15, "Line + Gas Lift", p.UpwardLiftAccel, 1f);
        FloatSetting(page15, "Max Upward Speed", p.MaxUpwardSpeed, 1f);
        Page page16 = page.CreatePage("Sound", Color.white);
        FloatSetting(page16, "Sound Loudness", p.SfxLoudness, 0.25f);
    }
}
internal static class Synth
{
    /// <summary>
    /// Samples per second for the generated sound. Click divides by the literal 22050, so a change
    /// here must be made there too.
    /// </summary>
    public const int Rate = 22050;

    public static float[] Click()
    {
        // 3307 samples at 22050 per second is about 0.15 s of sound.
        double num = 3307.0;
        float[] array = new float[(int)num];
        for (int i = 0; (double)i < num; i++)
        {
            float num2 = (float)i / 22050f;
            // The first tap is a sine that fades with exp(-90t). At t = 0.07 s it is down to about
            // e^-6.3, roughly 0.2% of its start.
            float num3 = (float)(Math.Sin(13823.00767579509 * (double)num2) * Math.Exp(-num2 * 90f));
            float num4 = num2 - 0.07f;
            // The second tap begins 0.07 s in. Before that it is held at zero so it adds nothing,
            // which gives two separate clicks.
            float num5 = ((num4 > 0f) ? ((float)(Math.Sin(9424.77796076938 * (double)num4) * Math.Exp(-num4 * 90f))) : 0f);
            array[i] = num3 + num5;
        }
        // The two taps barely overlap, so their summed peak is set here rather than assumed.
        Normalize(array, 0.7f);
        return array;
    }

    /// <summary>
    /// Scales the buffer in place so its loudest sample reaches peak. If the loudest sample is
    /// below 1e-6, which includes an empty array, the buffer is left as is to avoid dividing by
    /// near zero.
    /// </summary>
    private static void Normalize(float[] data, float peak)
    {
        float num = 0f;
        foreach (float value in data)
        {
            num = Math.Max(num, Math.Abs(value));
        }
        if (num < 1E-06f)
        {
            return;
        }
        // With a loudest sample of 0.35 and peak 0.7, every sample is doubled.
        float num2 = peak / num;
        for (int j = 0; j < data.Length; j++)
        {
            data[j] *= num2;
        }
    }
}
internal struct NetBlast
{
    public Vector3 Pos;

    public float Radius;
}
/// <summary>
/// byte and ushort fields limit their values to 0..255 and 0..65535, which keeps these records
/// small.
/// </summary>
internal struct NetDamage
{
    public byte Target;

    public float Fraction;

    public Vector3 Point;

    public Vector3 Normal;

    public Vector3 Dir;
}
internal struct NetGun
{
    public ushort Entity;

    public bool HasBarrel;

    public bool Fired;

    public short Ammo;
}
internal struct NetShot
{
    public ushort Entity;

    public Vector3 Origin;

    public Vector3 Dir;
}
internal struct NetSword
{
    public ushort Entity;

    public byte Blades;

    public bool Flipped;

    public Vector3 Pivot;

    public Vector3 Axis;

    public byte Spears;
}
internal struct NetWire
{
    public byte Hand;

    public bool Active;

    public bool Locked;

    public ushort GunEntity;

    public Vector3 Anchor;
}
