/*
 * Runs the grapple wires, the blastwave effects and the body forces for flight. Fire casts a ray
 * that skips the player's own rig and held object, then stores an anchor. Each frame,
 * UpdateVisuals flies the hook toward that anchor, locks it and draws the cable from segments
 * copied from a template that PrepareCable captured. ApplyPull, ApplyGas and ApplySteer add
 * accelerations to every body part once wires or gas are active. SpawnBlast adds fire, ring and
 * smoke shapes that UpdateBlasts grows, fades and removes, while PlayBlastAt plays the bang
 * through a rotating set of 3D audio sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace AOTPack
{
    public partial class Main : MelonMod
    {
        private readonly List<Bullet> _bullets = new List<Bullet>();
        private readonly List<Push> _pushes = new List<Push>();

        // Air Burst gun state (per weapon slot)
        private readonly Dictionary<int, GunState> _guns = new Dictionary<int, GunState>();

        private readonly List<ReloadZone> _reloadZones = new List<ReloadZone>();
        private readonly List<ReloadZone> _s4Zones = new List<ReloadZone>();

        // Sounds
        private readonly Sfx _shoot = new Sfx("ODM_Shoot", "ODMGear_ShootSfx");
        private readonly Sfx _gas = new Sfx("ODM_Gas", "ODMGear_GasSfx");

        private float _gasVol = 1f;

        private readonly Sfx _draw = new Sfx("ODM_Draw", "ODMGear_BladeDrawSfx")
        {
            GainScale = 0.5f
        };
        private readonly Sfx _apShot = new Sfx("AP_Shot", "ODMGear_APShotSfx");
        private readonly Sfx _s4Shot = new Sfx("S4_Shot", "ODMGear_S4ShotSfx") { GainScale = 0.5f };

        // Thunderclap blast: one-shot clips rotated across three 3D AudioSources.
        private readonly Sfx _thunderBlast = new Sfx("Thunder_Blast", "ODMGear_ThunderBlastSfx") { GainScale = 0.5f };
        private readonly Sfx _thunderLaunch = new Sfx("Thunder_Launch", "ODMGear_ThunderLaunchSfx") { GainScale = 0.5f };
        private readonly Sfx _thunderClick = new Sfx("Thunder_Click", "ODMGear_ThunderClickSfx") { GainScale = 0.4f };
        /// <summary>
        /// Slots are filled lazily by PlayBlastAt, and the play index wraps by this array's length,
        /// so the three sources take turns.
        /// </summary>
        private readonly AudioSource[] _blastSources = new AudioSource[3];
        private float _lastBlastTime = -10f;
        private readonly Sfx _barrelRelease = new Sfx("AP_BarrelRelease", "ODMGear_BarrelReleaseSfx");

        // Blastwaves
        private readonly List<Blast> _blasts = new List<Blast>();
        private readonly HashSet<int> _blastSeen = new HashSet<int>();

        // Swords
        private readonly Dictionary<int, SwordState> _swords = new Dictionary<int, SwordState>();
        private readonly List<Debris> _debris = new List<Debris>();
        private readonly List<Transform> _bladeBoxes = new List<Transform>();
        private readonly List<BoxCollider> _bladeBoxColliders = new List<BoxCollider>();
        private readonly List<BoxCollider> _resizedBladeBoxes = new List<BoxCollider>();
        private readonly List<Vector3> _originalBladeBoxSizes = new List<Vector3>();
        private readonly List<int> _deadSwordIds = new List<int>();
        private Rigidbody[] _flipBodies = Array.Empty<Rigidbody>();
        private Rigidbody[] _flipCore = Array.Empty<Rigidbody>();
        private readonly List<(GameObject go, float expire)> _flashes = new List<(GameObject, float)>();

        // Grapple (wire)
        private Rigidbody[] _bodyParts = Array.Empty<Rigidbody>();
        /// <summary>
        /// IsLeft only picks the pelvis side in OriginPos: -0.2 m along the pelvis right axis for
        /// the left wire and +0.2 m for the right.
        /// </summary>
        private readonly Wire _left = new Wire { IsLeft = true };
        private readonly Wire _right = new Wire { IsLeft = false };
        private readonly Dictionary<int, RemoteWire> _remoteWires = new Dictionary<int, RemoteWire>();
        private float _playerMass = 70f;

        private readonly List<Thunder> _thunders = new List<Thunder>();
        // Cable points, reused every frame.
        readonly List<Vector3> _pts = new List<Vector3>(17);

        /// <summary>
        /// Sorts a collider by the first matching parent component, checked in this order:
        /// PuppetMaster returns 1, PlayerDamageReceiver returns 2 and ObjectDestructible returns 3.
        /// Anything else returns 0 with key 0. The key is the instance ID of that parent, so every
        /// collider of one puppet or rig gives the same key. A collider under both a PuppetMaster
        /// and a destructible reports 1.
        /// </summary>
        private static int BlastTarget(Collider col, out int key)
        {
            key = 0;

            PuppetMaster master = col.GetComponentInParent<PuppetMaster>();
            if (master != null) { key = master.GetInstanceID(); return 1; }

            PlayerDamageReceiver player = col.GetComponentInParent<PlayerDamageReceiver>();
            if (player != null)
            {
                RigManager rig = player.GetComponentInParent<RigManager>();
                // The whole rig is preferred as the key, so every receiver on one player shares a
                // value. The receiver's own ID is used only when no RigManager sits above it.
                key = rig != null ? rig.GetInstanceID() : player.GetInstanceID();
                return 2;
            }

            ObjectDestructible destructible = col.GetComponentInParent<ObjectDestructible>();
            if (destructible != null) { key = destructible.GetInstanceID(); return 3; }
            return 0;
        }

        // Each bang picks the next AudioSource, so an overlapping one-shot
        // clip cannot cut another source off. The source remains 3D rather
        // than becoming a detached fixed-world sound.
        private void PlayBlastAt(Vector3 pos)
        {
            try
            {
                // With no clip, the method returns before the index advances, so the rotation does
                // not move on a silent call.
                AudioClip clip = GetClip(_thunderBlast);
                if (clip == null) return;
                AudioSource source = _blastSources[_blastSourceIndex];
                // Each slot gets its source on first use. The spatial settings are applied only at
                // creation.
                if (source == null)
                {
                    source = MakeSource("ODMGear_BlastSfx3D");
                    source.spatialBlend = 1f;                  // fully 3D
                    source.rolloffMode = AudioRolloffMode.Logarithmic;
                    // Logarithmic rolloff keeps the bang at full volume inside 10 m and attenuates
                    // it out to 200 m.
                    source.minDistance = 10f;
                    source.maxDistance = 200f;
                    _blastSources[_blastSourceIndex] = source;
                }
                // The index advances after the pick, so successive bangs use sources 0, 1, 2, 0
                // and so on.
                _blastSourceIndex = (_blastSourceIndex + 1) % _blastSources.Length;
                // Mixer routing is applied on every play, not only when the source is created.
                RouteToMixer(source);
                source.transform.position = pos;
                // ThunderVolume is the PlayOneShot volume scale. Any exception is logged by the
                // catch below and not rethrown, so a sound failure does not reach the caller.
                source.PlayOneShot(clip, P.ThunderVolume.Value);
            }
            catch (Exception ex) { LoggerInstance.Error("Blast sound error: " + ex); }
        }

        // Dark-grey copy of the fx material, cached per Main instance.
        private Material GetSmokeMaterial(Transform from)
        {
            // The first result is cached. Later calls return it even when a different transform is
            // passed.
            if (_smokeMat != null) return _smokeMat;
            Material src = GetFxMaterial(from);
            // A missing source material returns null without caching, so the next call tries
            // again.
            if (src == null) return null;
            Color grey = new Color(0.22f, 0.22f, 0.22f, 1f);
            // The grey is written to both _BaseColor and _Color, so shaders using either property
            // name turn grey. A black emission keeps the smoke from glowing.
            _smokeMat = new Material(src) { name = "ODMGear_Smoke" };
            _smokeMat.SetColor("_BaseColor", grey);
            _smokeMat.SetColor("_Color", grey);
            _smokeMat.SetColor("_EmissionColor", Color.black);
            return _smokeMat;
        }

        private void SpawnBlast(Vector3 pos, float radius, Transform from, bool joinsLast)
        {
            // Blasts are skipped entirely when ApFx is off or no transform is given to fetch the
            // material from.
            if (!P.ApFx.Value || from == null) return;
            // A joining blast grows the previous one instead of spawning another.
            if (joinsLast && _blasts.Count > 0)
            {
                // The newest blast grows by 20% whatever its age. Size is read every frame, so the
                // growth shows at once. With an empty list the code falls through and creates a
                // new blast.
                _blasts[_blasts.Count - 1].Size *= 1.2f;
                return;
            }
            Mesh sharedMesh = GetSphereMesh();
            Material firemat = GetFxMaterial(from);
            // The mesh and the fire material are required. The smoke material is optional, and
            // without it Smoke stays null.
            if (sharedMesh == null || firemat == null) return;
            Material smokemat = GetSmokeMaterial(from);

            // A radius of 2 with a visual scale of 1 gives Size 2 × 1.6 = 3.2.
            Blast b = new Blast { Pos = pos, Start = Time.time, Size = radius * 1.6f * P.ThunderVisualScale.Value };
            b.Fire = MakeFxShape("ODMGear_BlastFire", null, firemat, sharedMesh);
            b.Ring = MakeFxShape("ODMGear_BlastRing", null, firemat, sharedMesh);
            if (smokemat != null)
                b.Smoke = MakeFxShape("ODMGear_BlastSmoke", null, smokemat, sharedMesh);
            foreach (GameObject part in new[] { b.Fire, b.Ring, b.Smoke })
            {
                if (part == null) continue;
                part.transform.position = pos;
                // Every part starts at zero scale, so nothing shows until UpdateBlasts scales it.
                // A null Smoke is skipped.
                part.transform.localScale = Vector3.zero;
            }
            _blasts.Add(b);
        }

        /// <summary>
        /// Walks backwards, so removing the current entry does not shift entries not yet visited.
        /// Each part has its own lifetime (fire 0.35 s, ring 0.5 s, smoke 2.2 s), is destroyed and
        /// nulled when that lifetime ends, and the blast leaves the list once all three are gone.
        /// </summary>
        private void UpdateBlasts()
        {
            for (int i = _blasts.Count - 1; i >= 0; i--)
            {
                Blast b = _blasts[i];
                float age = Time.time - b.Start;

                if (b.Fire != null)
                {
                    const float fireLife = 0.35f;
                    // With Size 3.2 at age 0.175 s, t = 0.5 and EaseOut gives 0.875, so the
                    // fireball is 2.8 wide.
                    float t = age / fireLife;
                    if (t >= 1f) { UnityEngine.Object.Destroy(b.Fire); b.Fire = null; }
                    else if (b.Fire.transform != null)
                        b.Fire.transform.localScale = Vector3.one * (b.Size * EaseOut(t));
                }
                if (b.Ring != null)
                {
                    const float ringLife = 0.5f;
                    float t = age / ringLife;
                    if (t >= 1f) { UnityEngine.Object.Destroy(b.Ring); b.Ring = null; }
                    else
                    {
                        // The ring widens to 1.5 × Size while its height shrinks linearly from 5%
                        // of Size, with a floor of 0.02. With Size 3.2 at t = 0.5, the width is
                        // 4.2 and the height is 0.08.
                        float w = b.Size * 1.5f * EaseOut(t);
                        b.Ring.transform.localScale = new Vector3(w, Mathf.Max(0.02f, b.Size * 0.05f * (1f - t)), w);
                    }
                }
                if (b.Smoke != null)
                {
                    const float smokeLife = 2.2f;
                    if (age >= smokeLife) { UnityEngine.Object.Destroy(b.Smoke); b.Smoke = null; }
                    else
                    {
                        // Fade stays at 1 until 1.6 s and then falls linearly to 0 at 2.2 s. At
                        // 1.9 s it is 0.5.
                        float fade = age > 1.6f ? 1f - (age - 1.6f) / 0.6f : 1f;
                        // The smoke reaches 0.8 × Size by 0.7 s, scaled down by the fade.
                        b.Smoke.transform.localScale = Vector3.one * (b.Size * 0.8f * EaseOut(Mathf.Clamp01(age / 0.7f)) * fade);
                        // The smoke rises 1.3 m per second from the spawn point, recomputed from
                        // age rather than accumulated.
                        b.Smoke.transform.position = b.Pos + Vector3.up * (age * 1.3f);
                    }
                }
                if (b.Fire == null && b.Ring == null && b.Smoke == null) _blasts.RemoveAt(i);
            }
        }

        /// <summary>
        /// Cubic ease-out maps 0 to 0 and 1 to 1, with 0.5 giving 0.875, so growth is fast at first
        /// and slows near the end.
        /// </summary>
        private static float EaseOut(float t) { return 1f - (1f - t) * (1f - t) * (1f - t); }

        /// <summary>
        /// Destroys whichever parts remain. It neither nulls the fields nor removes the blast from
        /// _blasts.
        /// </summary>
        private static void DestroyBlast(Blast b)
        {
            if (b.Fire != null) UnityEngine.Object.Destroy(b.Fire);
            if (b.Ring != null) UnityEngine.Object.Destroy(b.Ring);
            if (b.Smoke != null) UnityEngine.Object.Destroy(b.Smoke);
        }

        // Aim direction from a controller, with the configured yaw/pitch offsets.
        private Vector3 AimDirection(BaseController ctrl)
        {
            Transform ctrlT = ctrl.transform;
            Vector3 dir = ctrlT.forward;
            Vector3 right = ctrlT.right;

            float yaw = P.AimYaw.Value;
            // Offsets within ±0.01 degrees are treated as zero and skipped.
            if (Mathf.Abs(yaw) > 0.01f)
            {
                // The right axis turns with the yaw, so the pitch that follows tilts about the
                // yawed right axis.
                Quaternion yq = Quaternion.AngleAxis(yaw, ctrlT.up);
                dir = yq * dir;
                right = yq * right;
            }
            float pitch = P.AimPitch.Value;
            if (Mathf.Abs(pitch) > 0.01f)
                dir = Quaternion.AngleAxis(-pitch, right) * dir;

            return dir.normalized;
        }

        /// <summary>
        /// Uses the same yaw-then-pitch math as AimDirection, but for any transform and with no
        /// small-angle skip.
        /// </summary>
        private static Vector3 OffsetDirection(Transform t, float yaw, float pitch)
        {
            Quaternion yq = Quaternion.AngleAxis(yaw, t.up);
            Vector3 d = yq * t.forward;
            Vector3 right = yq * t.right;
            d = Quaternion.AngleAxis(-pitch, right) * d;
            return d.normalized;
        }

        // World origin the hook connects back to.
        private Vector3 OriginPos(Wire w)
        {
            // A remote wire falls back to its own HookPos when it has no Origin or RemoteRoot.
            // That makes the span zero, and UpdateVisuals then skips drawing.
            if (w.Remote)
            {
                if (w.Origin != null) return w.Origin.position;
                if (w.RemoteRoot != null) return w.RemoteRoot.position;
                return w.HookPos;
            }
            // Local fallbacks in order: explicit Origin, gun root, a point beside the pelvis, the
            // held object, the rig root, and finally the world origin. The held object is used
            // only when no pelvis body is available.
            if (w.Origin != null) return w.Origin.position;
            if (w.Gun != null && w.Gun.Root != null) return w.Gun.Root.position;
            PhysicsRig phys = _rig != null ? _rig.physicsRig : null;
            PhysTorso torso = phys != null ? phys.torso : null;
            if (torso != null && torso._pelvisRb != null)
            {
                var prb = torso._pelvisRb;
                return prb.transform.position + prb.transform.right * (w.IsLeft ? -0.2f : 0.2f);
            }
            if (w.HeldGO != null) return w.HeldGO.transform.position;
            return _rig != null ? _rig.transform.position : Vector3.zero;
        }

        private bool Fire(Wire w, BaseController ctrl)
        {
            // The cable template is prepared before the shot, so DrawCable has a template by the
            // time the hook locks.
            PrepareCable(w);
            Transform heldRoot = w.HeldGO != null ? w.HeldGO.transform.root : null;
            Vector3 origin;
            Vector3 dir;
            // A gun fires from its FireZone, with the optional grapple offset. Otherwise the
            // controller position and offset aim are used.
            if (w.Gun != null && w.Gun.FireZone != null)
            {
                origin = w.Gun.FireZone.position;
                dir = w.Gun.FireZone.forward;
                if (P.ApGrappleOffset.Value)
                    dir = OffsetDirection(w.Gun.FireZone, P.ApGrappleYaw.Value, P.ApGrapplePitch.Value);
            }
            else
            {
                origin = ctrl.transform.position;
                dir = AimDirection(ctrl);
            }
            RaycastHit hit;
            // The ray skips the player's rig and the held object's root. On a miss the wire state
            // is left untouched and Fire returns false.
            if (!RaycastIgnoring(origin, dir, P.MaxRange.Value, heldRoot, out hit)) return false;
            w.Anchor = hit.point;
            w.AnchorT = hit.collider != null ? hit.collider.transform : null;
            w.HasAnchorT = w.AnchorT != null;
            Rigidbody hitRb = hit.collider != null ? hit.collider.attachedRigidbody : null;
            // Only a non-kinematic rigidbody is kept as AnchorRb.
            w.AnchorRb = hitRb != null && !hitRb.isKinematic ? hitRb : null;
            // The rope starts at full range. ApplyPull shortens it and never lengthens it.
            w.RopeLen = P.MaxRange.Value;
            w.PullTracking = false;
            w.PullSpeed = 0f;
            if (w.HasAnchorT)
                w.AnchorLocal = w.AnchorT.InverseTransformPoint(hit.point);
            // The hook starts at the origin and flies to the anchor in UpdateVisuals. Locked is
            // false until it arrives.
            w.HookPos = OriginPos(w);
            w.Active = true;
            w.Locked = false;
            if (w.Hook != null) w.Hook.gameObject.SetActive(true);
            // The plain rope is shown only without a template. Template cables are drawn as
            // segments by DrawCable.
            if (w.Template == null && w.Rope != null) w.Rope.gameObject.SetActive(true);
            return true;
        }

        /// <summary>
        /// Casts at most 8 times and stops once 5 cm or less of range remains. A hit on the
        /// player's rig (when ignoreRig is set) or on an object under ignoreRoot restarts the cast
        /// just past it. A positive radius uses a sphere cast instead of a ray, and triggers are
        /// ignored.
        /// </summary>
        private bool RaycastIgnoring(Vector3 origin, Vector3 dir, float range, Transform ignoreRoot, out RaycastHit result, float radius = 0f, bool ignoreRig = true)
        {
            result = default(RaycastHit);
            // A non-positive range or a near-zero direction cannot be cast and counts as a miss.
            if (range <= 0f || dir.sqrMagnitude < 1e-6f) return false;
            dir.Normalize();

            float left = range;
            Vector3 o = origin;
            for (int i = 0; i < 8 && left > 0.05f; i++)
            {
                RaycastHit hit;
                bool hasHit = radius > 0f
                    ? Physics.SphereCast(o, radius, dir, out hit, left, Physics.AllLayers, QueryTriggerInteraction.Ignore)
                    : Physics.Raycast(o, dir, out hit, left, Physics.AllLayers, QueryTriggerInteraction.Ignore);
                // A miss ends the search, because nothing lies farther along the remaining range.
                if (!hasHit) return false;

                Transform t = hit.collider.transform;
                bool skip = (ignoreRig && _rig != null && t.IsChildOf(_rig.transform))
                         || (ignoreRoot != null && t.root == ignoreRoot);
                if (!skip) { result = hit; return true; }

                // Each restart begins 3 cm beyond the skipped hit, so the returned hit's
                // distance counts from the last restart point, not from the original origin.
                float step = hit.distance + 0.03f;
                // With range 100, a skipped hit at 10 m restarts at 10.03 m with 89.97 m left.
                o = o + dir * step;
                left -= step;
            }
            return false;
        }

        /// <summary>
        /// Clears the anchor links and hides the hook, rope and segments. Segments are only hidden,
        /// so DrawCable reuses them on the next shot. Anchor, HookPos and RopeLen keep their old
        /// values.
        /// </summary>
        private void Release(Wire w)
        {
            w.Active = false;
            w.Locked = false;
            w.HasAnchorT = false;
            w.AnchorT = null;
            w.AnchorRb = null;
            w.PullTracking = false;
            w.PullSpeed = 0f;
            if (w.Hook != null) w.Hook.gameObject.SetActive(false);
            if (w.Rope != null) w.Rope.gameObject.SetActive(false);
            HideSegments(w);
        }

        private void UpdateVisuals(Wire w)
        {
            // RefreshAnchor may release the wire when its anchor object is gone, so nothing is
            // drawn that frame.
            if (!w.Active || !RefreshAnchor(w)) return;
            Vector3 from = OriginPos(w);

            if (!w.Locked)
            {
                // The hook moves at HookFlightSpeed meters per second. At 100 m/s with a 0.011 s
                // frame, it covers 1.1 m.
                w.HookPos = Vector3.MoveTowards(w.HookPos, w.Anchor, P.HookFlightSpeed.Value * Time.deltaTime);
                // Within 1 cm (squared distance 0.0001), the hook locks and stamps LockTime, which
                // the slack fade below reads. InitRope runs only for local wires.
                if ((w.HookPos - w.Anchor).sqrMagnitude < 0.0001f)
                {
                    w.Locked = true;
                    w.LockTime = Time.time;
                    if (!w.Remote) InitRope(w);
                }
            }
            else w.HookPos = w.Anchor;

            Vector3 span = w.HookPos - from;
            float len = span.magnitude;
            // A span under 1 mm has no usable direction, so the hook and cable are left as they
            // were.
            if (len < 0.001f) return;
            Quaternion boneRot = SafeLookRotation(span / len);

            if (w.Hook != null)
            {
                w.Hook.position = w.HookPos;
                w.Hook.rotation = boneRot;
            }

            // Mesh template cable: stretch to the current distance and sag while
            // slack. Once the hook latches, the slack fades out.
            if (w.Template != null)
            {
                // An unlocked hook sags fully. With RopePhysics the sag follows spare rope:
                // RopeLen 30 at distance 27 gives 3/30*6 = 0.6. Otherwise the sag fades linearly
                // to zero over 0.4 s after locking.
                float slack = !w.Locked ? 1f : P.RopePhysics.Value
                    ? Mathf.Clamp01((w.RopeLen - len) / Mathf.Max(0.5f, w.RopeLen) * 6f)
                    : Mathf.Clamp01(1f - (Time.time - w.LockTime) / 0.4f);
                DrawCable(w, from, w.HookPos, slack);
                // A template cable returns here, so the plain rope below is never also stretched.
                return;
            }

            // Plain rope fallback: stretch the rope along the span.
            if (w.Rope != null)
            {
                w.Rope.position = from;
                w.Rope.rotation = boneRot;
                // Dividing out the parent's Z scale keeps the world length equal to len. A parent
                // Z scale of 2 with len 10 gives a local Z of 5.
                float parentZ = w.Rope.parent == null ? 1f : Mathf.Max(0.0001f, w.Rope.parent.lossyScale.z);
                w.Rope.localScale = new Vector3(1f, 1f, len / parentZ);
            }
        }

        // Refresh the world point a locked hook is stuck to. Moving
        // anchors stay pinned; a despawned one releases.
        private bool RefreshAnchor(Wire w)
        {
            // A wire with no anchor transform keeps a fixed world anchor.
            if (!w.HasAnchorT) return true;
            // A destroyed or inactive anchor object releases the wire and reports false, so
            // callers stop for this frame.
            if (w.AnchorT == null || !w.AnchorT.gameObject.activeInHierarchy) { Release(w); return false; }
            w.Anchor = w.AnchorT.TransformPoint(w.AnchorLocal);
            return true;
        }

        // Capture the cable template: the rope's first child and the Z extent
        // of its mesh.
        private void PrepareCable(Wire w)
        {
            // Returns early when this rope is already prepared, or when there is nothing to
            // capture. A changed Rope destroys the old segments and starts over.
            if (w.CableSource == w.Rope && (w.Template != null || w.Rope == null || w.Rope.childCount == 0)) return;
            ClearSegments(w);
            w.Template = null;
            w.CableSource = w.Rope;
            if (w.Rope == null || w.Rope.childCount == 0) return;
            Transform part = w.Rope.GetChild(0);

            // Without a mesh the extent defaults to 0 to 1, giving a template length of 1.
            float zMin = 0f, zMax = 1f;
            var mf = part.GetComponentInChildren<MeshFilter>(true);
            if (mf != null && mf.sharedMesh != null)
            {
                zMin = float.MaxValue; zMax = float.MinValue;
                ExtendRange(mf, w.Rope, 2, ref zMin, ref zMax);
            }
            float tplLen = zMax - zMin;
            // A flat extent leaves Template null, so Fire and UpdateVisuals fall back to the plain
            // rope.
            if (tplLen < 0.0001f) return;

            w.Template = part;
            w.TplZMin = zMin;
            w.TplLen = tplLen;
        }

        /// <summary>
        /// The copy sits under an empty parent with the template's own local pose. DrawCable then
        /// positions, rotates and scales only the parent. Shadows are turned off on every renderer,
        /// and NoCollision is applied to the copy.
        /// </summary>
        private GameObject MakeSegment(Wire w)
        {
            GameObject seg = new GameObject("ODMGear_CableSegment");
            GameObject inst = UnityEngine.Object.Instantiate(w.Template.gameObject);
            inst.transform.SetParent(seg.transform, false);
            inst.transform.localPosition = w.Template.localPosition;
            inst.transform.localRotation = w.Template.localRotation;
            inst.transform.localScale = w.Template.localScale;
            foreach (var r in inst.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            inst.SetActive(true);
            NoCollision(inst.transform);
            return seg;
        }

        private static void HideSegments(Wire w)
        {
            foreach (var s in w.Segs) if (s != null) s.SetActive(false);
        }

        private static void ClearSegments(Wire w)
        {
            foreach (var s in w.Segs) if (s != null) UnityEngine.Object.Destroy(s);
            w.Segs.Clear();
        }

        // Sag (capped at 1.2 m, full strength by 30 m): a second-order curve dips
        // along world -Y, zero at both ends, deepest mid-span.
        private void DrawCable(Wire w, Vector3 from, Vector3 to, float slack)
        {
            Vector3 span = to - from;
            float len = span.magnitude;
            // A cable under 1 cm hides all segments instead of building degenerate pieces.
            if (len < 0.01f) { HideSegments(w); return; }
            Vector3 dir = span / len;

            const float maxStretch = 1.02f;        // 2% longer cap
            // Networked games use at most LobbyMaxSegments pieces of at least LobbyMinSegmentLength
            // each; otherwise MaxSegments pieces of at least MinSegmentLength. A 30 m networked
            // cable steps 4 m, with interior points at 4 to 28 m: 9 points, 8 pieces.
            int maxSeg = _fusionNetworked ? LobbyMaxSegments : MaxSegments;
            float step = Mathf.Max(_fusionNetworked ? LobbyMinSegmentLength : MinSegmentLength, len / maxSeg);
            // Sag is slack × min(1.2, 4% of length). A 20 m cable dips 0.8 m at full slack, and 30
            // m or more dips 1.2 m.
            float sag = slack * Mathf.Min(1.2f, len * 0.04f);

            var pts = _pts;
            pts.Clear();
            pts.Add(from);
            // Stopping 1 cm short keeps the last interior point from landing on the end point.
            for (float s = step; s < len - 0.01f; s += step)
            {
                // dips below the straight from->to chord
                float u = s / len;
                // The factor 4u(1 − u) peaks at 1 at mid-span, so the deepest dip equals sag
                // exactly.
                pts.Add(from + dir * s + Vector3.down * (sag * 4f * u * (1f - u)));
            }
            pts.Add(to);
            // The segment count is the number of points minus one.
            int segN = pts.Count - 1;

            // The pool only grows. Pieces beyond segN are hidden below and kept for longer cables.
            while (w.Segs.Count < segN)
            {
                var seg = MakeSegment(w);
                if (seg == null) break;
                w.Segs.Add(seg);
            }

            Vector3 parentScale = w.Rope.lossyScale;
            for (int i = 0; i < w.Segs.Count; i++)
            {
                var seg = w.Segs[i];
                if (seg == null) continue;
                if (i >= segN) { if (seg.activeSelf) seg.SetActive(false); continue; }

                Vector3 a = pts[i], b = pts[i + 1];
                Vector3 d = b - a;
                float d0 = d.magnitude;
                if (d0 < 0.0001f) { seg.SetActive(false); continue; }

                Vector3 n = d / d0;
                // For a near-vertical piece, world forward serves as the up hint, so LookRotation
                // is not given parallel vectors.
                Vector3 up = Mathf.Abs(Vector3.Dot(n, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
                // Each piece is stretched 2% past its own span. A 4 m span with a 2 m template
                // gives a Z scale of 2.04.
                float zSc = d0 * maxStretch / w.TplLen;
                // Orient and stretch this piece between a and b.
                Transform t = seg.transform;
                t.rotation = Quaternion.LookRotation(n, up);
                t.localScale = new Vector3(parentScale.x, parentScale.y, zSc);
                // The piece is shifted back by the scaled template minimum, so the mesh's near end
                // lands on a. A TplZMin of −0.5 at Z scale 2 puts the pivot 1 m past a.
                t.position = a - n * (w.TplZMin * zSc);

                if (!seg.activeSelf) seg.SetActive(true);
            }
        }

        // Apply the same acceleration to every body part.
        private static void AddForceToAll(Rigidbody[] parts, Vector3 force)
        {
            foreach (Rigidbody pb in parts)
                if (pb != null) pb.AddForce(force, ForceMode.Acceleration);
        }

        private void ApplyPull(Wire w)
        {
            // The pull starts only after the hook locks and the anchor is still valid. A gun wire
            // pulls only when ApAutoReel is on.
            if (!w.Active || !w.Locked || !RefreshAnchor(w)) return;
            if (w.Gun != null && !P.ApAutoReel.Value) return;
            PhysTorso torso = _rig.physicsRig.torso;
            Rigidbody pelvis = torso != null ? torso._pelvisRb : null;
            if (pelvis == null) return;

            Vector3 toAnchor = w.Anchor - pelvis.position;
            float dist = toAnchor.magnitude;
            // Inside StopDistance, no force is applied and RopeLen is left unchanged.
            if (dist < P.StopDistance.Value) return;
            // Line never extends once attached; the rope only gets shorter.
            if (dist < w.RopeLen) w.RopeLen = dist;
            Vector3 dir = toAnchor / dist;

            // Pull only while the player is not already closing in faster
            // than the reel speed.
            if (Vector3.Dot(pelvis.velocity, dir) > P.ReelSpeed.Value) return;

            AddForceToAll(_bodyParts, dir * P.ReelAccel.Value);
        }

        // Body-only thrust. Direction follows GasUsesHead: true = head
        // forward, false = right-controller aim. With a wire attached, an
        // upward lift is added until the upward speed cap is reached.
        private void ApplyGas()
        {
            if (!_gasBoostHeld) return;
            bool useHead = P.GasUsesHead.Value;
            BaseController aim = _rig.controllerRig.rightController;
            Transform head = _rig.physicsRig.m_head;
            // Only the source picked by GasUsesHead must exist. A missing unused source does not
            // block thrust.
            if (useHead ? head == null : aim == null) return;

            Vector3 push = (useHead ? head.forward : AimDirection(aim)).normalized * P.GasAccel.Value;

            bool lineActive = _left.Active || _right.Active;
            Vector3 Boosted(Rigidbody rb)
            {
                // The lift is checked per body part. It needs an active wire, a positive lift
                // setting, and that part's upward speed below MaxUpwardSpeed, so fast-rising parts
                // get thrust alone.
                if (!lineActive || !(P.UpwardLiftAccel.Value > 0f) || !(rb.velocity.y < P.MaxUpwardSpeed.Value))
                    return push;
                return push + Vector3.up * P.UpwardLiftAccel.Value;
            }
            foreach (Rigidbody pb in _bodyParts)
                if (pb != null) pb.AddForce(Boosted(pb), ForceMode.Acceleration);
        }

        // Left-stick steering while a wire is attached or gas is boosting:
        // the stick pushes relative to the head's level forward, up to
        // SteerMaxSpeed along the push direction.
        private void ApplySteer()
        {
            BaseController controller = _rig.controllerRig.leftController;
            if (controller == null || P.SteerAccel.Value <= 0.01f) return;
            bool wire = _left.Active || _right.Active;
            // Gas alone steers only while either wire's Holding flag is set.
            bool boost = _gasBoostHeld && (_left.Holding || _right.Holding);
            if (!wire && !boost) return;
            Vector2 stick = controller.GetThumbStickAxis();
            // Stick deflections under 0.15 are ignored as dead zone.
            if (stick.magnitude < 0.15f) return;
            Transform head = _rig.physicsRig.m_head;
            if (head == null) return;
            Vector3 fwd = head.forward; fwd.y = 0f;     // map-relative, level
            Vector3 right = head.right; right.y = 0f;
            // Looking straight up or down flattens the forward or right vector to near zero, so
            // steering is skipped.
            if (fwd.sqrMagnitude < 0.0001f || right.sqrMagnitude < 0.0001f) return;
            fwd.Normalize(); right.Normalize();
            Vector3 wish = fwd * stick.y + right * stick.x;
            // A diagonal stick of (0.8, 0.8) has magnitude 1.13, which is capped at 1, so
            // diagonals push no harder than straight input.
            float mag = Mathf.Min(1f, wish.magnitude);
            Vector3 dir = wish.normalized;
            PhysTorso torso = _rig.physicsRig.torso;
            Rigidbody pelvis = torso != null ? torso._pelvisRb : null;
            // SteerMaxSpeed is a fixed limit here, not a setting. Once the pelvis moves faster
            // than it along the push direction, no force is added.
            if (pelvis == null || Vector3.Dot(pelvis.velocity, dir) > SteerMaxSpeed) return;
            AddForceToAll(_bodyParts, dir * (P.SteerAccel.Value * mag));
        }

    }
}
