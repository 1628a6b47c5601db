/*
 * Finds the cable parts on the avatar and on spawned items, tracks what each hand holds every
 * frame, and pulls the player's body along a taut rope. It also relays sword, gun, cable, shot,
 * blast and damage state to other players through FusionBridge, but only once the LabFusion
 * assembly is loaded, registered and logged in. Part lookup runs on a timer and fills only those
 * left and right Wire slots that are still null. Outgoing sync packs each hand's state into an int
 * and sends only when that changes or a refresh interval passes. Incoming handlers resolve the
 * networked entity's transform and rebuild local sword, gun or cable state from it, and every
 * network call turns its exceptions into rate-limited warnings.
 */
using System;
using System.Linq;
using System.Reflection;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace AOTPack
{
    public partial class Main
    {
        void FindParts()
        {
            // look again sooner while parts are missing
            _nextPartSearch = Time.time + (PartsMissing() ? 5f : _fusionNetworked ? 15f : 10f);
            var av = _rig.avatar;
            // The avatar is searched before any item, and Assign only fills empty slots, so an
            // avatar part wins over a matching part on a spawned item.
            if (av != null) Assign(av.transform);
            // The full-scene Poolee scan is costly, so it runs only while a part is missing or
            // fewer than two blade boxes are known.
            if (PartsMissing() || _bladeBoxes.Count < 2)
                foreach (var pl in UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Marrow.Pool.Poolee>()) if (pl != null && pl.SpawnableCrate != null && pl.SpawnableCrate.Barcode != null)
                {
                    // A null barcode ID becomes an empty string, so the IndexOf checks below can't
                    // throw.
                    var barcode = pl.SpawnableCrate.Barcode.ID ?? "";
                    if (barcode.IndexOf("ODMFord", StringComparison.OrdinalIgnoreCase) >= 0
                        || barcode.IndexOf("APFord", StringComparison.OrdinalIgnoreCase) >= 0) Assign(pl.transform);
                }
            // Both cables are prepared after both searches, so they use whatever parts were found
            // in either place.
            PrepareCable(_left); PrepareCable(_right);
        }
        /// <summary>
        /// Each slot is set only while it is still null, so the first root that provides a part
        /// keeps it and later roots never overwrite it.
        /// </summary>
        void Assign(Transform root)
        {
            if (_left.AvOrigin == null) _left.AvOrigin = FindDeep(root, OriginL);
            if (_right.AvOrigin == null) _right.AvOrigin = FindDeep(root, OriginR);
            if (_left.AvHook == null) _left.AvHook = FindDeep(root, HookL);
            if (_right.AvHook == null) _right.AvHook = FindDeep(root, HookR);
            if (_left.AvRope == null) _left.AvRope = FindDeep(root, RopeL);
            if (_right.AvRope == null) _right.AvRope = FindDeep(root, RopeR);
            CollectBoxes(root);
            CollectReloadZones(root);
            // Colliders are turned off on the hook and rope trees, inactive children included, so
            // these visual parts never take part in physics contacts.
            NoCollision(_left.AvHook); NoCollision(_right.AvHook);
            NoCollision(_left.AvRope); NoCollision(_right.AvRope);
            // Wires that are not firing have their hook and rope hidden right after the parts are
            // found.
            HideIfIdle(_left); HideIfIdle(_right);
        }
        /// <summary>
        /// Walks the whole subtree depth-first and matches names after Norm, so a child named
        /// "Blade_Box 2" counts as a blade box. _bladeBoxes and _bladeBoxColliders are parallel
        /// lists that share an index.
        /// </summary>
        void CollectBoxes(Transform parent)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                var c = parent.GetChild(i);
                if (Norm(c.name).Contains("bladebox"))
                {
                    // Roots are scanned again on later searches, so IndexOf stops the same box
                    // from being added twice.
                    int at = _bladeBoxes.IndexOf(c);
                    if (at < 0)
                    {
                        _bladeBoxes.Add(c);
                        // The collider search includes inactive children. A null result is still
                        // added so both lists stay the same length.
                        var box = c.GetComponentInChildren<BoxCollider>(true);
                        _bladeBoxColliders.Add(box);
                        EnlargeBladeBox(box);
                    }
                    else if (at < _bladeBoxColliders.Count && _bladeBoxColliders[at] == null)
                    {
                        var box = c.GetComponentInChildren<BoxCollider>(true);
                        _bladeBoxColliders[at] = box; // collider was replaced; stretch the new one too
                        EnlargeBladeBox(box);
                    }
                }
                // The recursion also descends into matched boxes, so a box nested inside another
                // one is found as well.
                CollectBoxes(c);
            }
        }
        static void NoCollision(Transform t)
        {
            if (t == null) return;
            foreach (var c in t.GetComponentsInChildren<Collider>(true)) if (c != null) c.enabled = false;
        }
        // hook and rope stay hidden until fired
        static void HideIfIdle(Wire w)
        {
            // An active wire keeps its hook and rope visible while a line is out.
            if (w.Active) return;
            if (w.Hook != null) w.Hook.gameObject.SetActive(false);
            if (w.Rope != null) w.Rope.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the six rigidbodies that ApplyRope pushes and sums their mass into _playerMass.
        /// With no rig or torso, the array is emptied and _playerMass is left as it was. A total
        /// under 1 kg falls back to 70, so all-null parts give 0, which becomes 70.
        /// </summary>
        void CacheBodyParts()
        {
            var rig = _rig != null ? _rig.physicsRig : null;
            var torso = rig != null ? rig.torso : null;
            if (rig == null || torso == null) { _bodyParts = Array.Empty<Rigidbody>(); return; }
            _bodyParts = new[] { torso._pelvisRb, torso._spineRb, torso._chestRb, torso._headRb, rig.rbKnee, rig.rbFeet };
            _playerMass = 0f;
            foreach (var b in _bodyParts) if (b != null) _playerMass += b.mass;
            if (_playerMass < 1f) _playerMass = 70f;
        }

        // ---------- per-frame ----------
        // Fusion's real logged-in state (false until a server accepts us). Polled
        // rather than subscribed, so it can't throw on a different Fusion build;
        // we stay in local mode until it reports we're actually connected.
        void RefreshFusionNetworkState()
        {
            // Uses unscaled time so pausing or slow motion doesn't stall the check. It runs once a
            // second once the property is known, and every 10 s while it is still unresolved.
            if (Time.unscaledTime < _nextFusionCheck) return;
            _nextFusionCheck = Time.unscaledTime + (_fusionLoggedInProperty != null ? 1f : 10f);
            // The assemblies are scanned only while the property is unresolved. Finding LabFusion
            // sets _fusionPresent, which NetRegister needs before it tries anything.
            if (_fusionLoggedInProperty == null)
                foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "LabFusion")
                    {
                        _fusionPresent = true;
                        var t = a.GetType("LabFusion.Network.NetworkLayerManager", false);
                        // The logged-in flag is a public static property read by reflection. If
                        // the type or property is absent, the field stays null and the search
                        // repeats on the next check.
                        if (t != null) _fusionLoggedInProperty = t.GetProperty("LoggedIn", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        break;
                    }
            bool on = false;
            // Any exception from GetValue or the bool cast drops the cached property, so the next
            // check resolves it again while this one reports not networked.
            if (_fusionLoggedInProperty != null) try { on = (bool)_fusionLoggedInProperty.GetValue(null, null); }
                catch { _fusionLoggedInProperty = null; }
            _fusionNetworked = on;
        }

        // held-object bookkeeping on a hand
        static void ClearHeldFields(Wire w)
        {
            // Resets everything HandleHand derives from the held object. HeldId 0 makes the next
            // grab count as a new object.
            w.HeldGO = null; w.Holding = false; w.HeldId = 0;
            w.Sword = null; w.Gun = null; w.TriggerArmed = false; w.TapPending = false;
            w.SpearItemKind = 0; w.SpearItemPoolee = null; w.SpearItemCol = null;
        }
        /// <summary>
        /// An active cable is released before the fields are cleared, so dropping the item also
        /// lets go of the line.
        /// </summary>
        void ClearHeld(Wire w) { if (w.Active) Release(w); ClearHeldFields(w); }
        /// <summary>
        /// Runs each frame for one hand. The held object is classified only when its instance ID
        /// changes: an AP gun, then a sword by barcode or name. After that, the gun path or the
        /// sword's button handling runs every frame.
        /// </summary>
        void HandleHand(Wire w, BaseController ctrl, Hand hand)
        {
            // A missing controller or hand is treated like an empty hand.
            if (ctrl == null || hand == null) { ClearHeld(w); return; }
            w.Hand = hand; w.Ctrl = ctrl;
            var held = hand.m_CurrentAttachedGO;
            if (held == null) { ClearHeld(w); return; }
            w.HeldGO = held;
            int id = held.GetInstanceID();
            if (id != w.HeldId)
            {
                // Switching objects while a line is out releases it before the new object is
                // classified.
                if (w.Active) Release(w);
                w.HeldId = id; w.Sword = null; w.Gun = null; w.TriggerArmed = false; w.TapPending = false;
                DetectSpearItem(w, held);
                // The gun test comes first, so an object that passes both checks is handled as a
                // gun.
                if (IsApGun(held))
                {
                    w.Gun = GetGun(held); w.Holding = true;
                }
                else w.Holding = IsHoldingSword(held);
            }
            // Anything that is neither sword nor gun gets no cable, and any active line is
            // released.
            if (!w.Holding) { w.Sword = null; if (w.Active) Release(w); return; }
            // The gun path handles its own trigger and skips the sword button logic below.
            if (w.Gun != null) { HandleGunTrigger(w, ctrl); return; }
            // The sword is fetched again if it was never found or its root has been destroyed.
            if (w.Sword == null || w.Sword.Root == null) w.Sword = GetSword(held);

            if (ctrl.GetBButtonDown() && w.Sword != null) OnSecondaryTap(w);
            // A pending tap that isn't resolved within FlipTapWindow seconds goes to
            // OnActionButton. With a 0.3 s window and a tap at t = 1.0, the action fires on the
            // first frame after t = 1.3.
            if (w.TapPending && (Time.time - w.TapTime) > P.FlipTapWindow.Value) { w.TapPending = false; OnActionButton(w); }
            if (ctrl.GetPrimaryInteractionButtonDown() && Fire(w, ctrl)) PlayShoot();
            // A line stays out only while the primary trigger is held.
            if (w.Active && !ctrl.GetPrimaryInteractionButton()) Release(w);
        }

        /// <summary>
        /// The crate barcode is checked first. Failing that, the root and object names are joined
        /// and must contain both "ODM" and "Sword" in any case, so "ODM_Rig Sword_L" matches.
        /// </summary>
        static bool IsHoldingSword(GameObject held)
        {
            if (held == null) return false;
            var barcode = "";
            var pl = held.GetComponentInParent<Poolee>();
            if (pl != null && pl.SpawnableCrate != null && pl.SpawnableCrate.Barcode != null) barcode = pl.SpawnableCrate.Barcode.ID ?? "";
            if (barcode.IndexOf("ODMSword", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var nm = held.transform.root.name + " " + held.name;
            return nm.IndexOf("ODM", StringComparison.OrdinalIgnoreCase) >= 0 && nm.IndexOf("Sword", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---------- utilities ----------
        internal static Transform FindDeep(Transform parent, string name)
        {
            // Depth-first search that tests each child before descending into it. The name match
            // is exact and case-sensitive, and the first hit in that order is returned.
            for (int i = 0; i < parent.childCount; i++)
            {
                var c = parent.GetChild(i);
                if (c.name == name) return c;
                var r = FindDeep(c, name);
                if (r != null) return r;
            }
            return null;
        }
        static string Norm(string s)
        {
            // Keeps only letters and digits, lower-cased, so "Blade Box-2" becomes "bladebox2".
            var b = new char[s.Length]; int n = 0;
            foreach (char ch in s) if (char.IsLetterOrDigit(ch)) b[n++] = char.ToLowerInvariant(ch);
            return new string(b, 0, n);
        }
        static Quaternion SafeLookRotation(Vector3 direction)
        {
            // A near-zero direction is replaced by forward, since it can't be normalized into a
            // view direction.
            if (direction.sqrMagnitude < 1e-6f) direction = Vector3.forward;
            direction.Normalize();
            // LookRotation needs an up vector that is not parallel to the direction, so forward is
            // used as up when the direction is within about 8 degrees of vertical (|dot| > 0.99).
            var up = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.99f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(direction, up);
        }
        static Vector3 Corner(Bounds b, int i)
        {
            var e = b.extents;
            // Bits 0, 1 and 2 of i pick the sign of the x, y and z extent. i = 5 (binary 101)
            // gives +x, -y, +z, and 0 to 7 covers all eight corners.
            return b.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
        }
        // widen [min, max] by the mesh's bounding box corners along one axis of another space
        static void ExtendRange(MeshFilter mf, Transform space, int axis, ref float min, ref float max)
        {
            var bounds = mf.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // Each local bounds corner goes to world space and then into the other space's
                // local frame, and the chosen axis component only ever widens min or max.
                float v = space.InverseTransformPoint(mf.transform.TransformPoint(Corner(bounds, i)))[axis];
                min = Mathf.Min(min, v); max = Mathf.Max(max, v);
            }
        }

        // ---------- multiplayer relay (LabFusion; nothing without it) ----------
        void NetRegister()
        {
            // Retries every 5 s until TryRegister succeeds. Once _netReady is true, registration
            // never runs again.
            if (_netReady || !_fusionPresent || Time.unscaledTime < _nextNetRegister) return;
            _nextNetRegister = Time.unscaledTime + 5f;
            try { _netReady = FusionBridge.TryRegister(); if (_netReady) Dbg("Fusion sync registered"); }
            catch (Exception e) { LoggerInstance.Warning("Fusion sync couldn't start: " + e.Message); }
        }
        /// <summary>
        /// Sending needs all three: registration, a logged-in Fusion session and the NetSync
        /// setting.
        /// </summary>
        bool NetActive { get { return _netReady && _fusionNetworked && P.NetSync.Value; } }
        void NetWarn(string what, Exception e)
        {
            // At most one warning every 5 s across all kinds of failure; others in that window are
            // dropped.
            if (Time.unscaledTime < _nextNetWarn) return;
            _nextNetWarn = Time.unscaledTime + 5f;
            LoggerInstance.Warning("Fusion sync (" + what + ") failed: " + e.Message);
        }
        void NetUpdate()
        {
            // Sync runs at about 10 Hz. An exception while syncing the left hand (0) also skips
            // the right hand (1) for that tick.
            if (!NetActive || Time.unscaledTime < _nextNetSync) return;
            _nextNetSync = Time.unscaledTime + 0.1f;
            try { NetSyncHand(_left, 0); NetSyncHand(_right, 1); }
            catch (Exception e) { NetWarn("update", e); }
        }
        void NetSyncHand(Wire w, byte hand)
        {
            float now = Time.unscaledTime;
            // Sword state is sent only while holding a sword and not a gun.
            var s = w.Holding && w.Gun == null ? w.Sword : null;
            if (s != null && s.Root != null)
            {
                int mask = 0;
                // Only the first eight chunks fit in the byte mask; a chunk counts only if it is
                // equipped and still has a transform.
                for (int i = 0; i < s.Chunks.Count && i < 8; i++) if (s.Chunks[i].Equipped && s.Chunks[i].T != null) mask |= 1 << i;
                // Bits 0–7 are blades, bit 8 is flipped and bits 9 and up are spears. Blades
                // 0b101, flipped, spears 0b011 gives 5 + 256 + 1536 = 1797.
                int sig = mask | (s.Flipped ? 256 : 0) | s.SpearMask << 9;
                // Sent when the signature changes, and again every 2 s even when unchanged.
                if (sig != w.NetSwordSig || now - w.NetSwordAt > 2f)
                {
                    ushort e = FusionBridge.EntityIdOf(s.Root);
                    // An entity ID of 0 means the object has no network ID. Nothing is sent and
                    // the signature isn't recorded, so the send is tried again next tick.
                    if (e != 0) { FusionBridge.Send(new NetSword { Entity = e, Blades = (byte)mask, Flipped = s.Flipped, Pivot = s.FlipPivotLocal, Axis = s.FlipAxisLocal, Spears = (byte)s.SpearMask }); w.NetSwordSig = sig; w.NetSwordAt = now; }
                }
            }
            var g = w.Gun;
            if (g != null && g.Root != null)
            {
                // Bit 0 is the barrel, bit 1 is fired, and the ammo count starts at bit 2.
                int sig = (g.HasBarrel ? 1 : 0) | (g.Fired ? 2 : 0) | g.Ammo << 2;
                if (sig != w.NetGunSig || now - w.NetGunAt > 2f)
                {
                    ushort e = FusionBridge.EntityIdOf(g.Root);
                    if (e != 0) { FusionBridge.Send(new NetGun { Entity = e, HasBarrel = g.HasBarrel, Fired = g.Fired, Ammo = (short)g.Ammo }); w.NetGunSig = sig; w.NetGunAt = now; }
                }
            }
            int lockedSig = (w.Active ? 1 : 0) | (w.Locked ? 2 : 0);
            // 0.0009 is 0.03 squared, so an anchor must move over 3 cm, at least 0.2 s after the
            // last wire send.
            bool anchorMoved = w.Active && (w.Anchor - w.NetAnchor).sqrMagnitude > 0.0009f && (now - w.NetWireAt) > 0.2f;
            // Sent on an active or locked change, on anchor movement, and at least once a second
            // while active, which keeps receivers inside UpdateRemoteWires' 3 s timeout.
            if (lockedSig != w.NetWireSig || anchorMoved || (w.Active && (now - w.NetWireAt) > 1f))
            {
                // A gun entity of 0 tells receivers to attach the line to the sender's avatar
                // parts instead of a gun.
                ushort gun = w.Gun != null && w.Gun.Root != null ? FusionBridge.EntityIdOf(w.Gun.Root) : (ushort)0;
                FusionBridge.Send(new NetWire { Hand = hand, Active = w.Active, Locked = w.Locked, GunEntity = gun, Anchor = w.Anchor });
                w.NetWireSig = lockedSig; w.NetWireAt = now; w.NetAnchor = w.Anchor;
            }
        }
        void NetSendShot(GunState gun, Vector3 origin, Vector3 dir)
        {
            if (!NetActive) return;
            try { ushort e = FusionBridge.EntityIdOf(gun.Root); if (e != 0) FusionBridge.Send(new NetShot { Entity = e, Origin = origin, Dir = dir }); }
            catch (Exception ex) { NetWarn("shot", ex); }
        }
        void NetSendBlast(Vector3 pos, float radius)
        {
            if (!NetActive) return;
            try { FusionBridge.Send(new NetBlast { Pos = pos, Radius = radius }); }
            catch (Exception e) { NetWarn("blast", e); }
        }
        // target: whose rig the hit landed on
        void NetSendDamage(RigManager target, Vector3 point, Vector3 normal, Vector3 dir, float fraction)
        {
            if (!NetActive) return;
            // Damage is sent only when the hit rig maps to a remote player ID; other rigs produce
            // no message.
            try { byte to; if (FusionBridge.TryGetRemotePlayerId(target, out to)) FusionBridge.Send(new NetDamage { Target = to, Fraction = fraction, Point = point, Normal = normal, Dir = dir }); }
            catch (Exception e) { NetWarn("damage", e); }
        }

        internal void OnNetSword(byte sender, NetSword d)
        {
            if (!P.NetSync.Value) return;
            try
            {
                Transform root = FusionBridge.TransformOf(d.Entity);
                if (root == null) return;
                var s = GetSwordForRoot(root);
                // Bit i of Blades turns chunk i on or off, and its GameObject is toggled only when
                // the state differs.
                for (int i = 0; i < s.Chunks.Count && i < 8; i++)
                {
                    var c = s.Chunks[i];
                    bool eq = (d.Blades & (1 << i)) != 0;
                    c.Equipped = eq;
                    if (c.T != null && c.T.gameObject.activeSelf != eq) c.T.gameObject.SetActive(eq);
                }
                // The flip is replayed as a 180-degree turn about the sent pivot and axis,
                // converted from root-local to world space. Turning twice restores the original
                // pose.
                if (s.Flipped != d.Flipped)
                {
                    if (s.FlipNodes.Length == 0) s.FlipNodes = FlipNodesOf(root); // late indexing: cache them
                    s.FlipPivotLocal = d.Pivot; s.FlipAxisLocal = d.Axis;
                    Vector3 wp = root.TransformPoint(d.Pivot); Vector3 wa = root.TransformDirection(d.Axis);
                    foreach (var n in s.FlipNodes) if (n != null) n.RotateAround(wp, wa, 180f);
                    s.Flipped = d.Flipped;
                }
                // Three spear slots. A slot counts as loaded only if its bit is set and the spear
                // object exists.
                for (int i = 0; i < 3; i++)
                {
                    bool loaded = (d.Spears & (1 << i)) != 0 && s.Spears[i] != null;
                    s.SpearLoaded[i] = loaded;
                    if (s.Spears[i] != null && s.Spears[i].gameObject.activeSelf != loaded) s.Spears[i].gameObject.SetActive(loaded);
                }
            }
            catch (Exception e) { NetWarn("sword", e); }
        }
        internal void OnNetGun(byte sender, NetGun d)
        {
            if (!P.NetSync.Value) return;
            try
            {
                Transform root = FusionBridge.TransformOf(d.Entity);
                if (root == null) return;
                var g = GetGunForRoot(root);
                // IsS4 guns take only the ammo count; other guns sync barrel and fired state.
                if (g.IsS4) { g.Ammo = d.Ammo; return; }
                if (g.HasBarrel != d.HasBarrel) SetBarrel(g, d.HasBarrel);
                g.Fired = d.Fired;
            }
            catch (Exception e) { NetWarn("gun", e); }
        }
        internal void OnNetShot(byte sender, NetShot d)
        {
            if (!P.NetSync.Value || _rig == null) return;
            try
            {
                Transform root = FusionBridge.TransformOf(d.Entity);
                if (root == null) return;
                var g = GetGunForRoot(root);
                FlashMuzzle(g);
                PlayOneShotSfxAt(g.IsS4 ? _s4Shot : _apShot, d.Origin);
                // A zero direction falls back to forward, since LookRotation can't use a zero
                // vector.
                LaunchBullet(g, d.Origin, Quaternion.LookRotation(d.Dir.sqrMagnitude > 1e-6f ? d.Dir : Vector3.forward), null, 0f, true);
            }
            catch (Exception e) { NetWarn("shot", e); }
        }
        internal void OnNetBlast(byte sender, NetBlast d)
        {
            if (!P.NetSync.Value || _rig == null) return;
            try { SpawnBlast(d.Pos, d.Radius, _rig.transform, false); PlayBlastAt(d.Pos); }
            catch (Exception e) { NetWarn("blast", e); }
        }
        internal void OnNetDamage(byte sender, NetDamage d)
        {
            if (!P.NetSync.Value || !P.NetDamage.Value || _rig == null) return;
            try
            {
                // Each client receives every damage message and applies only those aimed at its
                // own player.
                if (d.Target != FusionBridge.LocalId) return; // another remote gets theirs
                if (_localReceiver == null) _localReceiver = _rig.GetComponentInChildren<PlayerDamageReceiver>(true);
                if (_localReceiver == null) return;
                // A NaN fraction is dropped before clamping.
                if (float.IsNaN(d.Fraction)) return;
                float fraction = Mathf.Clamp01(d.Fraction); // share of max health, at most all of it
                // The hit is a share of max health, with 100 assumed when none is known. A
                // fraction of 0.25 on the fallback deals 25.
                float maxHp = _localReceiver.health != null && _localReceiver.health.max_Health > 0f ? _localReceiver.health.max_Health : 100f;
                // The attack targets the local receiver's own collider, not the sender's hit point
                // collider.
                var col = _localReceiver.GetComponentInChildren<Collider>(true); // target the rig's own collider
                _localReceiver.ReceiveAttack(MakeAttack(col, d.Point, d.Normal, d.Dir, fraction * maxHp, HitType));
            }
            catch (Exception e) { NetWarn("damage", e); }
        }

        // play a remote sound at our head, quieter with distance
        void PlayOneShotSfxAt(Sfx sfx, Vector3 pos)
        {
            // Volume falls off linearly to zero at 70 m: 35 m gives 0.5. Sounds below 0.02, about
            // 68.6 m and beyond, are skipped, and full volume is used when there is no head.
            var head = _rig != null && _rig.physicsRig != null ? _rig.physicsRig.m_head : null;
            float vol = head != null ? Mathf.Clamp01(1f - Vector3.Distance(head.position, pos) / 70f) : 1f;
            if (vol <= 0.02f) return;
            var src = PrepareSource(sfx);
            if (src == null) return;
            src.loop = false;
            src.PlayOneShot(sfx.Clip, vol);
        }

        internal void OnNetWire(byte sender, NetWire d)
        {
            if (!P.NetSync.Value || _rig == null) return;
            try
            {
                // Each sender has two slots; sender 3 with hand 1 gives key 7.
                int key = sender * 2 + d.Hand;
                RemoteWire rw;
                if (!_remoteWires.TryGetValue(key, out rw)) { rw = new RemoteWire(); rw.W.IsLeft = d.Hand == 0; _remoteWires[key] = rw; }
                // The timestamp is set before binding, so a line whose parts haven't spawned yet
                // isn't timed out while retrying.
                rw.LastMessage = Time.unscaledTime;
                var w = rw.W;
                // When binding fails, the message is ignored but the entry stays, and the next
                // message tries again.
                if (!BindRemoteWire(rw, sender, d)) return;
                if (d.Active)
                {
                    // On the switch to active, the hook starts at the cable origin and the hook
                    // and rope objects are shown.
                    if (!w.Active)
                    {
                        w.Active = true; w.Locked = false; w.HasAnchorT = false;
                        w.HookPos = OriginPos(w);
                        if (w.Hook != null) w.Hook.gameObject.SetActive(true);
                        if (w.Template == null && w.Rope != null) w.Rope.gameObject.SetActive(true);
                    }
                    w.Anchor = d.Anchor;
                }
                else if (w.Active) Release(w);
            }
            catch (Exception e) { NetWarn("line", e); }
        }

        // (re)point a remote cable at the right avatar/gun parts and build its visuals once
        // the parts exist on this client (they spawn after the sender's opening messages)
        bool BindRemoteWire(RemoteWire rw, byte sender, NetWire d)
        {
            // Binds a remote line either to a networked gun, found by entity, or to the sender's
            // avatar parts. It returns false until those parts exist on this client.
            var w = rw.W;
            if (d.GunEntity != 0)
            {
                // Already bound to the same gun, so nothing is rebuilt.
                if (rw.Bound && rw.GunEntity == d.GunEntity && w.Gun != null) return true;
                var root = FusionBridge.TransformOf(d.GunEntity);
                if (root == null) return false;
                w.Gun = GetGunForRoot(root); w.RemoteRoot = root; rw.GunEntity = d.GunEntity;
            }
            else
            {
                // Already bound to avatar parts, so nothing is rebuilt.
                if (rw.Bound && w.Gun == null && w.AvHook != null) return true;
                var rig = FusionBridge.RigOf(sender);
                var av = rig != null && rig.avatar != null ? rig.avatar.transform : null;
                if (av == null) return false;
                bool left = d.Hand == 0;
                w.Gun = null;
                w.AvOrigin = FindDeep(av, left ? OriginL : OriginR);
                w.AvHook = FindDeep(av, left ? HookL : HookR);
                w.AvRope = FindDeep(av, left ? RopeL : RopeR);
                w.RemoteRoot = av; rw.GunEntity = 0;
                NoCollision(w.AvHook); NoCollision(w.AvRope);
                if (w.AvHook == null && w.AvRope == null) return false; // parts not in yet; retry
            }
            // The old template, source and segments are cleared so PrepareCable builds visuals for
            // the newly bound parts.
            w.Template = null; w.CableSource = null; ClearSegments(w);
            PrepareCable(w);
            rw.Bound = true;
            return true;
        }

        // redraw every active remote cable; drop any whose sender has gone quiet
        void UpdateRemoteWires()
        {
            if (_remoteWires.Count == 0 || _rig == null) return;
            foreach (var rw in _remoteWires.Values)
            {
                var w = rw.W;
                if (!w.Active) continue;
                try
                {
                    // Active senders repeat their state at least every second, so 3 s of silence
                    // means several missed messages and the line is released.
                    if (Time.unscaledTime - rw.LastMessage > 3f) { Release(w); continue; }
                    UpdateVisuals(w);
                }
                catch (Exception e) { NetWarn("line draw", e); Release(w); }
            }
        }

        Rigidbody PelvisRb()
        {
            var t = _rig != null && _rig.physicsRig != null ? _rig.physicsRig.torso : null;
            return t != null ? t._pelvisRb : null;
        }
        void InitRope(Wire w)
        {
            var pelvis = PelvisRb();
            // The rope length is the pelvis-to-anchor distance, capped at MaxRange, and MaxRange
            // itself when there is no pelvis. Pelvis 12 m away with MaxRange 30 gives 12.
            float d = pelvis != null ? Vector3.Distance(pelvis.position, w.Anchor) : P.MaxRange.Value;
            w.RopeLen = Mathf.Min(P.MaxRange.Value, d);
        }
        void ApplyRope(Wire w)
        {
            // The pull acts only on an active, locked line whose anchor is still valid, and only
            // with rope physics enabled.
            if (!P.RopePhysics.Value || !w.Active || !w.Locked || !RefreshAnchor(w)) return;
            var pelvis = PelvisRb();
            if (pelvis == null) return;
            var toA = w.Anchor - pelvis.position; var dist = toA.magnitude;
            // The rope pulls only once the player is past its length; inside it, or right on the
            // anchor, nothing happens.
            if (dist < 0.01f || dist <= w.RopeLen) return;
            Vector3 dir = toA / dist;
            float ext = dist - w.RopeLen;   // metres past the line's length
            // Velocity-change pull along the line: cancel the separating speed plus a capped
            // stretch correction, split between the player and the anchored body by their
            // reduced mass. Each side's step is capped.
            var anchorBody = w.AnchorRb;
            // A moving anchor body's velocity at the anchor point is included; a static anchor
            // counts as still.
            Vector3 anchorVelocity = anchorBody != null ? anchorBody.GetPointVelocity(w.Anchor) : Vector3.zero;
            // This is positive when the pelvis moves away from the anchor along the line.
            float separating = -Vector3.Dot(pelvis.velocity - anchorVelocity, dir);
            float requiredVelocity = Mathf.Max(0f, separating) + Mathf.Min(ext * RopeStiffness, RopeMaxCorrection);
            float bodyEffectiveMass = _playerMass;
            // With no anchor body, its mass is infinite and the player takes the whole correction.
            float attachmentMass = anchorBody != null ? Mathf.Max(0.01f, anchorBody.mass) : float.PositiveInfinity;
            // This is the reduced mass m1·m2/(m1+m2). Player 70 and box 30 give 21, so the
            // player's step is 0.3 and the box's step is 0.7 of the required velocity, each capped
            // at RopeMaxStep.
            float effectiveMass = float.IsInfinity(attachmentMass)
                ? bodyEffectiveMass : bodyEffectiveMass * attachmentMass / (bodyEffectiveMass + attachmentMass);
            float correction = requiredVelocity * effectiveMass;
            float bodyStep = Mathf.Min(correction / bodyEffectiveMass, RopeMaxStep);
            // Every body part gets the same velocity change, so the rig moves toward the anchor as
            // one piece.
            foreach (var b in _bodyParts) if (b != null) b.AddForce(dir * bodyStep, ForceMode.VelocityChange);
            if (anchorBody != null)
            {
                float attachmentStep = Mathf.Min(correction / attachmentMass, RopeMaxStep);
                // The box is pushed the opposite way at the anchor point, so an off-centre anchor
                // also spins it.
                anchorBody.AddForceAtPosition(-dir * attachmentStep, w.Anchor, ForceMode.VelocityChange);
            }
        }
    }
}
