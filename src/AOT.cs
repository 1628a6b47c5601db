/*
 * Registers the mod with MelonLoader and builds a BoneMenu "ODM Gear" settings tree. Each menu
 * control is bound to a MelonPreferences entry from a Prefs object. The file also generates a
 * short two-burst click as raw samples, and it declares plain field-only structs whose names carry
 * a Net prefix. Every menu edit writes the new value into its entry and saves all preferences at
 * once, so no separate save step is needed.
 */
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
    /// A bound of one billion in both directions leaves the float controls effectively unclamped,
    /// so any range checking falls to the code that reads the preference.
    /// </summary>
    private const float Unlimited = 1000000000f;

    /// <summary>
    /// Adds one float control to the page, starting at the entry's current value and moving by step
    /// per press. The callback writes the new value and then calls MelonPreferences.Save, so every
    /// change is written to disk immediately rather than batched.
    /// </summary>
    private static void FloatSetting(Page page, string name, MelonPreferences_Entry<float> pref, float step)
    {
        page.CreateFloat(name, Color.white, pref.Value, step, -Unlimited, Unlimited, delegate(float v)
        {
            pref.Value = v;
            MelonPreferences.Save();
        });
    }

    /// <summary>
    /// Every preference entry in p must exist before this runs, because each control reads its
    /// entry's Value when it is created. Sub-pages hang off a single root page under Page.Root, and
    /// Thunder Spear nests one level deeper with its own four sub-pages.
    /// </summary>
    public static void Build(Prefs p)
    {
        Page root = Page.Root.CreatePage("ODM Gear", new Color(0.3f, 0.8f, 1f));
        Page hook = root.CreatePage("Hook", Color.white);
        FloatSetting(hook, "Hook Range (m)", p.MaxRange, 5f);
        FloatSetting(hook, "Hook Speed (m/s)", p.HookFlightSpeed, 5f);
        FloatSetting(hook, "Reel Speed", p.ReelSpeed, 1f);
        Page aim = root.CreatePage("Aim", Color.white);
        FloatSetting(aim, "Aim Left / Right (deg)", p.AimYaw, 0.5f);
        FloatSetting(aim, "Aim Down / Up (deg)", p.AimPitch, 0.5f);
        Page apGun = root.CreatePage("AP Gun", Color.white);
        FloatSetting(apGun, "Tap Time (s)", p.ApTapSeconds, 0.05f);
        FloatSetting(apGun, "Knockback", p.ApKnockback, 1f);
        FloatSetting(apGun, "Recoil (Hand Twist)", p.ApRecoilTwist, 0.5f);
        FloatSetting(apGun, "Recoil Push (Body)", p.ApRecoil, 0.5f);
        // Bool toggles repeat the FloatSetting pattern inline: assign the entry, then save all
        // preferences.
        apGun.CreateBool("Bullet Hurts You", Color.white, p.ApHurtsPlayer.Value, delegate(bool v)
        {
            p.ApHurtsPlayer.Value = v;
            MelonPreferences.Save();
        });
        FloatSetting(apGun, "Bullet Damage (%)", p.ApPelletDamage, 1f);
        apGun.CreateBool("Muzzle Flash + Trail", Color.white, p.ApFx.Value, delegate(bool v)
        {
            p.ApFx.Value = v;
            MelonPreferences.Save();
        });
        FloatSetting(apGun, "Flash Size", p.ApFlashSize, 0.25f);
        apGun.CreateBool("Grapple Offset", Color.white, p.ApGrappleOffset.Value, delegate(bool v)
        {
            p.ApGrappleOffset.Value = v;
            MelonPreferences.Save();
        });
        FloatSetting(apGun, "Grapple Yaw (deg)", p.ApGrappleYaw, 0.5f);
        FloatSetting(apGun, "Grapple Pitch (deg)", p.ApGrapplePitch, 0.5f);
        apGun.CreateBool("Crosshair", Color.white, p.ApCrosshair.Value, delegate(bool v)
        {
            p.ApCrosshair.Value = v;
            MelonPreferences.Save();
        });
        FloatSetting(apGun, "Crosshair Size", p.ApCrosshairSize, 0.25f);
        FloatSetting(apGun, "Blood Amount", p.ApBlood, 0.25f);
        Page reverseGrip = root.CreatePage("Reverse Grip", Color.white);
        FloatSetting(reverseGrip, "Double-Tap Window (s)", p.FlipTapWindow, 0.05f);
        // Although the label lists 0, 1 and 2, this is an ordinary float control with the
        // unlimited range. Stepping by 1 only keeps whole numbers while the start value is whole,
        // and nothing here stops values outside 0 to 2.
        FloatSetting(reverseGrip, "Flip Axis (0 X, 1 Y, 2 Z)", p.FlipAxis, 1f);
        Page bodyFlip = root.CreatePage("Body Flip", Color.white);
        bodyFlip.CreateBool("Enabled", Color.white, p.FlipEnabled.Value, delegate(bool v)
        {
            p.FlipEnabled.Value = v;
            MelonPreferences.Save();
        });
        bodyFlip.CreateBool("Flip On Ground Too", Color.white, p.FlipOnGround.Value, delegate(bool v)
        {
            p.FlipOnGround.Value = v;
            MelonPreferences.Save();
        });
        FloatSetting(bodyFlip, "Max Speed (deg/s)", p.FlipMaxSpeed, 30f);
        FloatSetting(bodyFlip, "Stick Deadzone", p.FlipDeadzone, 0.05f);
        FloatSetting(bodyFlip, "Response (deg/s2)", p.FlipResponse, 100f);
        FloatSetting(bodyFlip, "Turn Speed (deg/s)", p.FlipTurnSpeed, 30f);
        Page s4 = root.CreatePage("AP Gun S4", Color.white);
        FloatSetting(s4, "Magazine Size", p.S4MagSize, 1f);
        FloatSetting(s4, "Bullet Damage (%)", p.S4Damage, 1f);
        FloatSetting(s4, "Recoil (x)", p.S4Recoil, 0.1f);
        Page linePhysics = root.CreatePage("Line Physics", Color.white);
        linePhysics.CreateBool("Real Rope", Color.white, p.RopePhysics.Value, delegate(bool v)
        {
            p.RopePhysics.Value = v;
            MelonPreferences.Save();
        });
        linePhysics.CreateBool("AP Auto Reel", Color.white, p.ApAutoReel.Value, delegate(bool v)
        {
            p.ApAutoReel.Value = v;
            MelonPreferences.Save();
        });
        FloatSetting(linePhysics, "Pull Ratio (m per m)", p.PullRatio, 0.5f);
        FloatSetting(linePhysics, "Pull Lift", p.PullLift, 1f);
        FloatSetting(linePhysics, "Pull Heaviness", p.PullResistance, 5f);
        Page multiplayer = root.CreatePage("Multiplayer", Color.white);
        multiplayer.CreateBool("Share With Lobby", Color.white, p.NetSync.Value, delegate(bool v)
        {
            p.NetSync.Value = v;
            MelonPreferences.Save();
        });
        multiplayer.CreateBool("Hurt Other Players", Color.white, p.NetDamage.Value, delegate(bool v)
        {
            p.NetDamage.Value = v;
            MelonPreferences.Save();
        });
        Page thunder = root.CreatePage("Thunder Spear", Color.white);
        Page flight = thunder.CreatePage("Flight + Thread", Color.white);
        FloatSetting(flight, "Flight Speed (m/s)", p.ThunderSpeed, 5f);
        FloatSetting(flight, "Spread When Several (deg)", p.ThunderSpread, 0.5f);
        FloatSetting(flight, "Prime Delay After Release (s)", p.ThunderPrime, 0.05f);
        // The label gives 0 as the off value, and the control itself permits 0 and negative
        // values.
        FloatSetting(flight, "Auto Explode After Landing (s, 0 off)", p.ThunderAutoFuse, 0.5f);
        flight.CreateBool("Aim From Controller", Color.white, p.ThunderAimController.Value, delegate(bool v)
        {
            p.ThunderAimController.Value = v;
            MelonPreferences.Save();
        });
        Page blast = thunder.CreatePage("Blast", Color.white);
        FloatSetting(blast, "Radius (m)", p.ThunderRadius, 0.5f);
        FloatSetting(blast, "Damage At Centre (%)", p.ThunderDamage, 100f);
        FloatSetting(blast, "Falloff To Edge (0 to 1)", p.ThunderFalloff, 0.1f);
        FloatSetting(blast, "Force (m/s)", p.ThunderForce, 1f);
        FloatSetting(blast, "Upward Throw", p.ThunderLift, 0.1f);
        blast.CreateBool("Through Walls", Color.white, p.ThunderThroughWalls.Value, delegate(bool v)
        {
            p.ThunderThroughWalls.Value = v;
            MelonPreferences.Save();
        });
        Page targets = thunder.CreatePage("Who It Hurts", Color.white);
        targets.CreateBool("Kills NPCs", Color.white, p.ThunderKillsNpcs.Value, delegate(bool v)
        {
            p.ThunderKillsNpcs.Value = v;
            MelonPreferences.Save();
        });
        targets.CreateBool("Kills Other Players", Color.white, p.ThunderKillsPlayers.Value, delegate(bool v)
        {
            p.ThunderKillsPlayers.Value = v;
            MelonPreferences.Save();
        });
        targets.CreateBool("Kills You", Color.white, p.ThunderHurtsPlayer.Value, delegate(bool v)
        {
            p.ThunderHurtsPlayer.Value = v;
            MelonPreferences.Save();
        });
        targets.CreateBool("Breaks Objects", Color.white, p.ThunderBreaksObjects.Value, delegate(bool v)
        {
            p.ThunderBreaksObjects.Value = v;
            MelonPreferences.Save();
        });
        Page looks = thunder.CreatePage("Look + Sound", Color.white);
        FloatSetting(looks, "Fireball Size (x)", p.ThunderVisualScale, 0.25f);
        FloatSetting(looks, "Explosion Volume (x)", p.ThunderVolume, 0.25f);
        Page movement = root.CreatePage("Movement", Color.white);
        FloatSetting(movement, "Steer Strength", p.SteerAccel, 1f);
        FloatSetting(movement, "Line + Gas Lift", p.UpwardLiftAccel, 1f);
        FloatSetting(movement, "Max Upward Speed", p.MaxUpwardSpeed, 1f);
        Page sound = root.CreatePage("Sound", Color.white);
        FloatSetting(sound, "Sound Loudness", p.SfxLoudness, 0.25f);
    }
}
/// <summary>
/// Produces sound as float sample arrays at a fixed rate. Nothing here plays the samples.
/// </summary>
internal static class Synth
{
    /// <summary>
    /// Samples per second for the generated sound.
    /// </summary>
    public const int Rate = 22050;

    /// <summary>
    /// Returns a new array on every call. The array holds 3307 samples, which at 22050 per second
    /// is about 0.15 s. Each sample adds two decaying sine bursts, and the sum is scaled so the
    /// loudest sample has magnitude 0.7.
    /// </summary>
    public static float[] Click()
    {
        int length = 3307;
        float[] samples = new float[length];
        for (int i = 0; i < length; i++)
        {
            float t = (float)i / Rate;
            // The envelope exp(-90t) halves about every 7.7 ms (ln 2 / 90), so by the end of the
            // buffer the first burst has almost vanished.
            float first = (float)(Math.Sin(13823.00767579509 * t) * Math.Exp(-t * 90f));
            float t2 = t - 0.07f;
            // The second burst is zero until t passes 0.07 s (sample 1544), then starts at full
            // amplitude with its own copy of the same decay. This gives a second, delayed click.
            float second = t2 > 0f ? (float)(Math.Sin(9424.77796076938 * t2) * Math.Exp(-t2 * 90f)) : 0f;
            samples[i] = first + second;
        }
        Normalize(samples, 0.7f);
        return samples;
    }

    /// <summary>
    /// Scales the array in place so that its largest absolute sample equals peak. For example, if
    /// the loudest value is 1.4 and peak is 0.7, the scale is 0.5 and every sample is halved.
    /// </summary>
    private static void Normalize(float[] data, float peak)
    {
        float loudest = 0f;
        foreach (float value in data)
        {
            loudest = Math.Max(loudest, Math.Abs(value));
        }
        // An array that is silent or nearly so (every magnitude below 1e-6) is left unchanged
        // instead of being divided by an almost-zero maximum. An empty array also ends here,
        // because loudest stays 0.
        if (loudest < 1E-06f)
        {
            return;
        }
        float scale = peak / loudest;
        for (int i = 0; i < data.Length; i++)
        {
            data[i] *= scale;
        }
    }
}
/// <summary>
/// Like the other Net structs, this one only holds public fields and has no methods or validation.
/// Its Vector3 fields are Unity world-space-sized values, and each field defaults to zero when the
/// struct is not set.
/// </summary>
internal struct NetBlast
{
    public Vector3 Pos;

    public float Radius;
}
internal struct NetDamage
{
    /// <summary>
    /// A byte limits this field to the values 0 to 255.
    /// </summary>
    public byte Target;

    public float Fraction;

    public Vector3 Point;

    public Vector3 Normal;

    public Vector3 Dir;
}
internal struct NetGun
{
    /// <summary>
    /// A ushort limits this field to the values 0 to 65535.
    /// </summary>
    public ushort Entity;

    public bool HasBarrel;

    public bool Fired;

    /// <summary>
    /// A signed short, so this field can hold negative values down to -32768 as well as positive
    /// values up to 32767.
    /// </summary>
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

    /// <summary>
    /// Blades and Spears are bytes, so each count is limited to 0 to 255.
    /// </summary>
    public byte Blades;

    public bool Flipped;

    public Vector3 Pivot;

    public Vector3 Axis;

    public byte Spears;
}
internal struct NetWire
{
    /// <summary>
    /// Like Target in NetDamage, Hand is a single byte and so is limited to 256 distinct values.
    /// </summary>
    public byte Hand;

    public bool Active;

    public bool Locked;

    public ushort GunEntity;

    public Vector3 Anchor;
}
