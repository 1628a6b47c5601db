/*
 * Declares the state containers the mod works with. Nested Main types cover remote wires, bullets,
 * thunder projectiles, blasts and push records. Prefs holds the preference entries, and per-hand
 * Wire state points at its GunState and SwordState. Further classes track blade, spear and debris
 * state, and a thin wrapper spawns crates. The classes hold data plus a few derived read-only
 * properties.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;

namespace AOTPack
{
    public partial class Main : MelonMod
    {
        /// <summary>
        /// Record for one push: a time At, a collider or puppet target, the point and direction,
        /// and a Living flag.
        /// </summary>
        struct Push { public float At; public Collider Col; public Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster Puppet; public Vector3 Point, Dir; public bool Living; }
        /// <summary>
        /// Attack type fixed to Piercing for hits that use this constant.
        /// </summary>
        static readonly Il2CppSLZ.Marrow.Data.AttackType HitType = Il2CppSLZ.Marrow.Data.AttackType.Piercing;

        private sealed class RemoteWire
        {
            /// <summary>
            /// The wire is created with Remote set, so every RemoteWire's wire is marked remote
            /// from construction.
            /// </summary>
            public readonly Wire W = new() { Remote = true };
            public float LastMessage;
            public ushort GunEntity;
            public bool Bound;
        }
        private sealed class Bullet
        {
            public GameObject Go;
            public Transform T;
            public GunState Gun;
            public Transform IgnoreRoot;
            public Vector3 Pos;
            public Transform Trail;
            public Vector3 Dir;
            /// <summary>
            /// Radius defaults to 0.02 when the creator does not set it.
            /// </summary>
            public float DamagePercent, Radius = 0.02f;
            public bool Visual;
            public bool First = true;
            public float Traveled;
        }
        private sealed class Thunder
        {
            public GameObject Go;
            public Transform Trail, Wire, WireFrom, IgnoreRoot, FxFrom;
            public Vector3 Pos, Dir, HitNormal;
            public SwordState Sword;
            public bool Primed, First = true;
            public float PrimeAt, Traveled, FuseAt;
            public bool Stuck;
        }
        private sealed class Blast
        {
            public GameObject Fire, Ring, Smoke;
            public Vector3 Pos;
            public float Start;
            public float Size;
        }
    }

    internal sealed class Prefs
    {
        /// <summary>
        /// Each field is a MelonLoader preference entry, so settings are read through the entry
        /// objects rather than stored as plain values.
        /// </summary>
        public MelonPreferences_Entry<float> MaxRange, HookFlightSpeed, ReelAccel, ReelSpeed, StopDistance, GasAccel, AimPitch, AimYaw,
            SteerAccel, SfxLoudness, DebrisLifetime, UpwardLiftAccel, MaxUpwardSpeed,
            ApTapSeconds, ApKnockback, ApRecoil, ApRecoilTwist, ApPelletDamage, ApBlood;
        public MelonPreferences_Entry<bool> GasUsesHead, ApHurtsPlayer, NetSync, NetDamage;
        public MelonPreferences_Entry<bool> RopePhysics, ApAutoReel;
        public MelonPreferences_Entry<float> PullRatio, PullLift, PullResistance;
        public MelonPreferences_Entry<bool> FlipEnabled, FlipOnGround;
        public MelonPreferences_Entry<float> FlipMaxSpeed, FlipDeadzone, FlipResponse, FlipTurnSpeed, FlipTapWindow, FlipAxis;
        public MelonPreferences_Entry<float> ThunderRadius, ThunderForce, ThunderSpeed, ThunderPrime,
            ThunderAutoFuse, ThunderDamage, ThunderFalloff, ThunderLift,
            ThunderVisualScale, ThunderVolume;
        public MelonPreferences_Entry<bool> ThunderKillsNpcs, ThunderKillsPlayers, ThunderBreaksObjects;
        public MelonPreferences_Entry<float> ThunderSpread;
        public MelonPreferences_Entry<bool> ThunderThroughWalls, ThunderHurtsPlayer;
        public MelonPreferences_Entry<bool> ThunderAimController;
        public MelonPreferences_Entry<float> S4MagSize, S4Damage, S4Recoil;
        public MelonPreferences_Entry<bool> ApCrosshair, ApFx, ApGrappleOffset, ApDebug;
        public MelonPreferences_Entry<float> ApFlashSize;
        public MelonPreferences_Entry<float> ApGrappleYaw, ApGrapplePitch, ApCrosshairSize;
        public MelonPreferences_Entry<bool> UseGameMixer;
    }
    internal sealed class Wire
    {
        public bool IsLeft, Active, Locked, Remote;
        public Transform RemoteRoot;
        public int NetSwordSig, NetGunSig, NetWireSig;
        public float NetSwordAt, NetGunAt, NetWireAt;
        public Vector3 NetAnchor;
        public Rigidbody AnchorRb;
        public float RopeLen, PrevPullDist, PullSpeed;
        public bool PullTracking;
        public bool Holding;
        public float LockTime;
        public Vector3 Anchor, HookPos;
        public bool HasAnchorT;
        public Transform AnchorT;
        public Vector3 AnchorLocal;
    public Transform AvOrigin, AvHook, AvRope;
        public GunState Gun;
        public Hand Hand;
        public BaseController Ctrl;
        public int SpearItemKind;
        public Poolee SpearItemPoolee;
        public Collider SpearItemCol;
        public float SpearCheckAt;
        public bool TapPending;
        public float TapTime;
        public float TriggerStart;
        public bool TriggerArmed;
        public float ReloadNextCheck;
        /// <summary>
        /// Origin, Hook and Rope read from the attached GunState when there is one and fall back to
        /// the Av transforms otherwise, so assigning or clearing Gun switches their source without
        /// copying.
        /// </summary>
        public Transform Origin => Gun != null ? Gun.Origin : AvOrigin;
        public Transform Hook => Gun != null ? Gun.Hook : AvHook;
        public Transform Rope => Gun != null ? Gun.Rope : AvRope;
        public readonly List<GameObject> Segs = new();
        public GameObject HeldGO;
        public SwordState Sword;
        public int HeldId;
        public Transform Template, CableSource;
        public float TplZMin, TplLen;
        public float BladeBoxNextCheck;
        public GameObject Crosshair;
    }
    internal sealed class SwordState
    {
        public Transform Root; public StabSlash SS; public Rigidbody Rb;
        public readonly List<Chunk> Chunks = new(), Blades = new();
        public readonly List<BladeCol> BladeCols = new();
        public Transform Handle, SpearZone;
        public bool NeedExit, Flipped;
        public Vector3 FlipPivotLocal, FlipAxisLocal;
        /// <summary>
        /// Starts as an empty array, not null, so code can loop over it before any nodes are
        /// assigned.
        /// </summary>
        public Transform[] FlipNodes = new Transform[0];
        public BoxCollider SpearZoneBox;
        /// <summary>
        /// Spears and SpearLoaded are parallel three-slot arrays: slot i holds a spear transform
        /// and whether it is loaded.
        /// </summary>
        public readonly Transform[] Spears = new Transform[3];
        public readonly bool[] SpearLoaded = new bool[3];
        /// <summary>
        /// A slot counts as loaded only if it is flagged and its transform is non-null. SpearFree
        /// counts slots that are present but unloaded, and SpearMask sets bit i for each loaded
        /// slot. Example: with slots 0 and 2 loaded and slot 1 present but empty, the count is 2,
        /// free is 1 and the mask is 0b101 = 5.
        /// </summary>
        public int SpearCount { get { int n=0; for (int i=0;i<3;i++) if(SpearLoaded[i] && Spears[i] != null) n++; return n; } }
        public int SpearFree { get { int n=0; for (int i=0;i<3;i++) if(Spears[i] != null && !SpearLoaded[i]) n++; return n; } }
        public int SpearMask { get { int m=0; for (int i=0;i<3;i++) if(SpearLoaded[i] && Spears[i] != null) m |= 1 << i; return m; } }
        /// <summary>
        /// True as soon as one chunk is equipped with a live transform; an empty Chunks list gives
        /// false.
        /// </summary>
        public bool HasBlades { get { for (int i=0;i<Chunks.Count;i++) if(Chunks[i].Equipped && Chunks[i].T != null) return true; return false; } }
    }
    internal sealed class GunState
    {
        public Transform Root, Origin, Hook, Rope, BulletRoot, Barrel, BarrelZone, FireZone;
        public Rigidbody Rb;
        public GameObject Flash;
        public bool IsS4;
        public int Ammo;
        public char Side;
        public bool HasBarrel, Fired;
        /// <summary>
        /// S4 guns are ready while Ammo is above zero and ignore the barrel flags; other guns need
        /// a barrel that has not fired. Example: IsS4 with Ammo 0 is not ready even if HasBarrel is
        /// true.
        /// </summary>
        public bool Ready => IsS4 ? Ammo > 0 : (HasBarrel && !Fired);
    }
    internal sealed class ReloadZone
    {
        public char Side;
        public Transform T;
        public BoxCollider Box;
    }
    internal sealed class Debris
    {
        public GameObject Go;
        public float RestoreAt;
        public bool Restored;
        public float DestroyAt;
        /// <summary>
        /// Both lists are readonly: the references cannot be replaced, only their contents changed.
        /// </summary>
        public readonly List<Collider> Own = new List<Collider>();
        public readonly List<Collider> IgnoredRig = new List<Collider>();
    }
    internal sealed class Chunk { public int Index; public bool IsStub, Equipped; public Transform T; }
    /// <summary>
    /// TipSign starts at 1 and Axis at 0 unless set.
    /// </summary>
    internal sealed class BladeCol { public BoxCollider Box; public Transform Tran; public int Axis, TipSign = 1; public Vector3 OrigCenter, OrigSize, OrigTranLocal; public float[] Min, Max; }

    internal static class BoneLibSpawn
    {
        /// <summary>
        /// Spawns a crate at unit scale through BoneLib, forwarding onSpawn and passing a no-op for
        /// the second callback.
        /// </summary>
        public static void Spawn(SpawnableCrateReference crate, Vector3 position, Quaternion rotation, Action<GameObject> onSpawn)
            => global::BoneLib.HelperMethods.SpawnCrate(crate, position, rotation, Vector3.one, true, onSpawn, _ => { });
    }
}
