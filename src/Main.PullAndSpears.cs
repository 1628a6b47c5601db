using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace AOTPack
{
    public partial class Main : MelonMod
    {
        // Pull gesture: the hand's speed toward a point just below the head reels the rope in.
        private void UpdatePullGesture(Wire w)
        {
            // Any invalid frame drops tracking, so the next valid frame only records a distance
            // instead of measuring approach against a stale one.
            float dt = Time.deltaTime;
            if (w.Gun == null || !w.Active || !w.Locked || w.Ctrl == null || dt <= 0f || _rig == null)
            {
                w.PullTracking = false;
                w.PullSpeed = 0f;
                return;
            }
            if (_openRig == null)
                _openRig = _rig.controllerRig != null ? _rig.controllerRig.TryCast<OpenControllerRig>() : null;
            if (_openRig == null || _openRig.m_head == null)
                return;

            Transform rigT = _openRig.transform;
            Vector3 hand = rigT.InverseTransformPoint(w.Ctrl.transform.position);
            // The 0.30 m drop is along the rig's own up axis, and hand and head share one frame,
            // so moving the whole rig doesn't count as pulling.
            Vector3 head = rigT.InverseTransformPoint(_openRig.m_head.transform.position)
                         + new Vector3(0f, -0.30f, 0f);
            float dist = Vector3.Distance(hand, head);
            if (w.PullTracking)
            {
                // Only the first tracked frame skips this, so a single frame's jump is never read
                // as motion.
                float approach = w.PrevPullDist - dist;                    // + = hand nearing head
                float speed = Mathf.Max(0f, approach / dt);
                if (speed < PullDeadSpeed) speed = 0f;
                // Frame-rate independent smoothing with a 0.05 s time constant: at 90 fps, dt is
                // about 0.011 and the blend is 1 - e^-0.22, about 0.20 of the way to the new speed
                // each frame.
                w.PullSpeed = Mathf.Lerp(w.PullSpeed, speed, 1f - Mathf.Exp(-dt * 20f));
                // Shortens by the distance the hand covered, times PullRatio. A 0.02 m approach
                // with a ratio of 3 takes 0.06 m off, and the result never drops below
                // StopDistance.
                if (speed > 0f && approach > 0f)
                    w.RopeLen = Mathf.Max(P.StopDistance.Value, w.RopeLen - approach * P.PullRatio.Value);
            }
            w.PrevPullDist = dist;
            w.PullTracking = true;
        }

        // Resist pulling: push the hand away from the pelvis.
        // Lift: push the whole body up.
        private void ApplyPullFeel(Wire w)
        {
            // The smoothed speed only decays toward zero and never reaches it, so the 0.05 floor
            // stops a tail of tiny forces after the hand stops.
            if (w.Gun == null || !w.Active || !w.Locked || w.PullSpeed < 0.05f)
                return;

            Rigidbody hand = w.Hand != null ? w.Hand.rb : null;
            Rigidbody pelvis = PelvisRb();
            if (hand != null && pelvis != null)
            {
                Vector3 toBody = pelvis.position - hand.position;
                // Skipped within 1 cm of the pelvis, where the direction isn't usable.
                if (toBody.sqrMagnitude > 1e-4f)
                    hand.AddForce(-toBody.normalized * (w.PullSpeed * P.PullResistance.Value),
                                  ForceMode.Acceleration);
            }
            float lift = w.PullSpeed * P.PullLift.Value;
            if (lift > 0f)
                AddForceToAll(_bodyParts, Vector3.up * Mathf.Min(lift, 40f));
        }

        // ------------------------------------------------------------ sword flip
        // A double tap within the flip window turns the sword around in the hand;
        // with no window set, the tap is a plain action button press.
        private void OnSecondaryTap(Wire w)
        {
            float tapWindow = P.FlipTapWindow.Value;
            if (tapWindow <= 0f)
            {
                OnActionButton(w);
                return;
            }
            // A tap after the window has passed doesn't flip; it starts a new pair. While a window
            // is set, a tap never reaches the action button.
            if (w.TapPending && Time.time - w.TapTime <= tapWindow)
            {
                w.TapPending = false;
                FlipSwordInPlace(w);
                return;
            }
            w.TapPending = true;
            w.TapTime = Time.time;
        }

        // Turn every part of the sword but its grips 180 degrees about the held grip.
        private void FlipSwordInPlace(Wire w)
        {
            try
            {
                SwordState sword = w.Sword;
                Hand hand = w.Hand;
                if (sword == null || sword.Root == null || hand == null)
                    return;
                // Pivot, axis and parts are worked out only when the sword isn't flipped, so
                // flipping back turns the same parts another 180 degrees about the same pivot and
                // axis, which restores their earlier pose.
                if (!sword.Flipped && !PrepareFlip(sword, hand))
                    return;

                Vector3 pivot = sword.Root.TransformPoint(sword.FlipPivotLocal);
                Vector3 axis = sword.Root.TransformDirection(sword.FlipAxisLocal);
                foreach (Transform node in sword.FlipNodes)
                {
                    if (node != null) node.RotateAround(pivot, axis, 180f);
                }
                // Pushes the moved transforms to physics now, so colliders and queries see the new
                // pose before the next simulation step.
                Physics.SyncTransforms();
                sword.Flipped = !sword.Flipped;
                Dbg($"Sword flip: {(sword.Flipped ? "reverse grip" : "normal grip")} ({sword.FlipNodes.Length} parts turned)");
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("Couldn't flip the sword: " + e.Message);
            }
        }

        // Pivot at the held grip's target; axis from the config, swapped for one
        // across the blade if it runs too close along it.
        private bool PrepareFlip(SwordState sword, Hand hand)
        {
            Grip grip = hand.AttachedReceiver != null ? hand.AttachedReceiver.TryCast<Grip>() : null;
            if (grip == null)
            {
                Dbg("Sword flip: the hand isn't holding a grip, nothing to turn around");
                return false;
            }
            SimpleTransform target = grip.GetTargetInWorld(hand);
            // Stored relative to the sword, so the pivot stays on the same point of the sword when
            // it moves.
            sword.FlipPivotLocal = sword.Root.InverseTransformPoint(target.position);

            Vector3 blade = Vector3.up;
            Transform tip = sword.Blades.Count > 0 ? sword.Blades[0].T : null;
            if (tip != null && sword.Handle != null)
            {
                Vector3 along = sword.Root.InverseTransformDirection(tip.position - sword.Handle.position);
                if (along.sqrMagnitude > 1e-6f) blade = along.normalized;
            }

            // Maps any rounded value into 0..2, negatives included: -1 gives (-1 % 3 + 3) % 3 = 2,
            // the Z axis, and 4 gives 1, the Y axis.
            int choice = (Mathf.RoundToInt(P.FlipAxis.Value) % 3 + 3) % 3;
            Vector3 axis = choice == 0 ? Vector3.right : choice == 1 ? Vector3.up : Vector3.forward;
            // A dot above 0.5 means the axis is within 60 degrees of the blade, and turning about
            // it would mostly spin the sword along its own length. The replacement is whichever of
            // Z and X lies more across the blade, Z on a tie; Y is never the replacement.
            if (Mathf.Abs(Vector3.Dot(axis, blade)) > 0.5f)
                axis = Mathf.Abs(Vector3.Dot(Vector3.forward, blade)) <= Mathf.Abs(Vector3.Dot(Vector3.right, blade))
                     ? Vector3.forward : Vector3.right;
            sword.FlipAxisLocal = axis;
            Dbg($"Sword flip: blade runs along {blade}, turning around the sword's {(axis == Vector3.right ? "X" : axis == Vector3.up ? "Y" : "Z")} axis");

            sword.FlipNodes = FlipNodesOf(sword.Root);
            // With no parts to turn, the flip is abandoned and Flipped stays false.
            return sword.FlipNodes.Length != 0;
        }

        // The sword's direct children that hold no grip and aren't trackers.
        private static Transform[] FlipNodesOf(Transform root)
        {
            List<Transform> nodes = new List<Transform>();
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                // Any child that holds a grip, even an inactive one, stays put so the hand's hold
                // doesn't move; deeper nodes turn with their parent.
                if (child.GetComponentInChildren<Grip>(true) != null) continue;
                if (Norm(child.name).StartsWith("tracker", StringComparison.Ordinal)) continue;
                nodes.Add(child);
            }
            return nodes.ToArray();
        }

        // ------------------------------------------------------------ thunder spears
        // A thunder spear item held into a sword's spear zone loads it; firing
        // launches every loaded spear at once.

        // Whatever the hand's holding, if it's a thunder spear item. The crate's
        // barcode is read first: "ThunderSpearItem" is one spear,
        // "ThunderSpearItemX3" three; the root object's name is the fallback.
        private void DetectSpearItem(Wire w, GameObject held)
        {
            // Cleared first so a held item that isn't a spear leaves nothing from the last one.
            w.SpearItemKind = 0;
            w.SpearItemPoolee = null;
            w.SpearItemCol = null;
            if (held == null) return;
            Poolee pool = held.GetComponentInParent<Poolee>();
            string barcode = pool != null && pool.SpawnableCrate != null
                          && pool.SpawnableCrate.Barcode != null
                                 ? pool.SpawnableCrate.Barcode.ID ?? "" : "";
            // X3 is tested first because "ThunderSpearItem" is also part of "ThunderSpearItemX3";
            // in the other order every X3 crate would read as a single spear.
            int kind = barcode.IndexOf("ThunderSpearItemX3", StringComparison.OrdinalIgnoreCase) >= 0 ? 2
                     : barcode.IndexOf("ThunderSpearItem", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
            if (kind == 0)
            {
                string name = Norm(held.transform.root.name);
                kind = name.Contains("thunderspearitemx3") ? 2
                     : name.Contains("thunderspearitem") ? 1 : 0;
            }
            if (kind == 0) return;
            w.SpearItemKind = kind;
            // Found by name alone, the pool may be null; loading then stops before the zone test.
            w.SpearItemPoolee = pool;
            w.SpearItemCol = held.GetComponentInChildren<Collider>(true);
        }

        private void TryLoadSpears(Wire swordHand, Wire itemHand)
        {
            try { LoadSpearsFromItem(swordHand, itemHand); }
            catch (Exception e)
            {
                itemHand.SpearItemKind = 0;   // don't retry a crate that won't load
                LoggerInstance.Warning("Thunder spear loading failed: " + e.Message);
            }
        }

        private void LoadSpearsFromItem(Wire swordHand, Wire itemHand)
        {
            SwordState sword = swordHand.Sword;
            if (sword == null || sword.SpearZone == null || itemHand.SpearItemKind == 0) return;
            // Checked at most 20 times a second on unscaled time, so slow motion doesn't change
            // the rate. The next check is booked before the early returns below.
            if (Time.unscaledTime < swordHand.SpearCheckAt) return;
            swordHand.SpearCheckAt = Time.unscaledTime + 0.05f;

            int free = sword.SpearFree;
            Poolee pooled = itemHand.SpearItemPoolee;
            if (free == 0 || pooled == null) return;

            // Is the item inside the spear zone? Nearest point on its collider when
            // that allows it (a non-convex mesh uses its bounds), else its position.
            Vector3 zone = sword.SpearZone.position;
            Collider col = itemHand.SpearItemCol;
            MeshCollider mesh = col != null ? col.TryCast<MeshCollider>() : null;
            Vector3 near = col == null ? pooled.transform.position
                         : mesh != null && !mesh.convex ? col.bounds.ClosestPoint(zone)
                         : col.ClosestPoint(zone);
            bool inside = sword.SpearZoneBox != null
                ? PointInBox(sword.SpearZoneBox, near)
                : (near - zone).sqrMagnitude < 0.15f * 0.15f;
            if (!inside) return;

            // X3 = every free slot; any other thunder item = one.
            int added = LoadSpears(sword, itemHand.SpearItemKind == 2 ? free : 1);
            PlayOneShotSfx(_thunderClick);
            Dbg($"Thunder spears loaded: +{added} ({sword.SpearCount} on the sword)");

            // The item is used up: forget it and despawn the crate.
            itemHand.SpearItemKind = 0;
            itemHand.SpearItemPoolee = null;
            itemHand.SpearItemCol = null;
            pooled.Despawn();
        }

        private static int LoadSpears(SwordState sword, int count)
        {
            int loaded = 0;
            // Fills the lowest free slots first and may load fewer than asked when slots run out
            // or hold no spear; callers get the real count.
            for (int i = 0; i < 3 && loaded < count; i++)
            {
                if (sword.Spears[i] == null || sword.SpearLoaded[i]) continue;
                sword.SpearLoaded[i] = true;
                sword.Spears[i].gameObject.SetActive(true);
                loaded++;
            }
            return loaded;
        }

        // Mark the spear slots set in the mask (one bit per slot) as loaded.
        private static void ApplySpearMask(SwordState sword, int mask)
        {
            for (int i = 0; i < 3; i++)
            {
                // Only bits 0 to 2 are read: mask 5 (binary 101) loads slots 0 and 2. Slots with a
                // clear bit are left as they were, never unloaded.
                if ((mask & (1 << i)) == 0 || sword.Spears[i] == null) continue;
                sword.SpearLoaded[i] = true;
                sword.Spears[i].gameObject.SetActive(true);
            }
        }

        private void FireSpears(Wire w)
        {
            SwordState sword = w.Sword;
            if (sword == null) return;

            // Take every loaded spear off the sword; each one flies as a copy.
            List<Transform> heads = new List<Transform>(3);
            for (int i = 0; i < 3; i++)
            {
                Transform t = sword.Spears[i];
                if (!sword.SpearLoaded[i] || t == null) continue;
                sword.SpearLoaded[i] = false;
                t.gameObject.SetActive(false);
                heads.Add(t);
            }
            if (heads.Count == 0) return;

            int fired = 0;
            Vector3 lastDir = Vector3.forward;
            for (int n = 0; n < heads.Count; n++)
            {
                try
                {
                    Vector3 dir = SpearDirection(w, heads[n], n, heads.Count);
                    LaunchSpear(sword, heads[n], dir);
                    lastDir = dir;
                    fired++;
                }
                catch (Exception e)
                {
                    LoggerInstance.Warning("Couldn't launch a thunder spear: " + e.Message);
                }
            }
            if (fired == 0) return;

            PlayOneShotSfx(_thunderLaunch);   // one sound for the whole volley
            // Recoil is 0.5 per spear that actually flew, three giving 1.5, along the last
            // successful direction.
            if (w.Ctrl != null) ApplyRecoil(w, w.Ctrl, lastDir, 0.5f * fired);
            Dbg($"Thunder spears fired: {fired}");
        }

        // Aim: the controller's aim when enabled, else the spear's own forward.
        // Several spears spread around that.
        private Vector3 SpearDirection(Wire w, Transform spear, int index, int count)
        {
            Vector3 dir = P.ThunderAimController.Value && w.Ctrl != null
                        ? AimDirection(w.Ctrl) : spear.forward;
            // NaN and near-zero aims are caught before normalizing; the spear's forward is the
            // fallback.
            if (float.IsNaN(dir.x) || float.IsNaN(dir.y) || float.IsNaN(dir.z)
                || dir.sqrMagnitude < 1e-6f) dir = spear.forward;
            dir.Normalize();

            float spread = P.ThunderSpread.Value;
            if (count > 1 && spread > 0f)
            {
                // A level side vector to spin around the aim; aiming straight up or down makes the
                // cross product vanish, so world right is used.
                Vector3 side = Vector3.Cross(dir, Vector3.up);
                if (side.sqrMagnitude < 1e-4f) side = Vector3.right;
                // Spreads the spears evenly around the aim, for three at 0, 120 and 240 degrees,
                // each tilted by the spread angle away from it.
                Vector3 around = Quaternion.AngleAxis(360f / count * index, dir) * side.normalized;
                dir = (Quaternion.AngleAxis(spread, around) * dir).normalized;
            }
            return dir;
        }

        // A flying copy of the spear, with an optional trail and a wire back to the sword.
        private void LaunchSpear(SwordState sword, Transform spear, Vector3 dir)
        {
            // The copy is built in the spear's pose, then turned from the spear's forward onto the
            // flight direction.
            GameObject go = MakeSpearVisual(spear, Quaternion.FromToRotation(spear.forward, dir), sword.Root);

            Thunder t = new Thunder
            {
                Go = go,
                IgnoreRoot = sword.Root,
                FxFrom = sword.Root,
                WireFrom = sword.SpearZone != null ? sword.SpearZone : sword.Root,
                Sword = sword,
                Pos = spear.position,
                Dir = dir
            };
            if (P.ApFx.Value)
            {
                Mesh mesh = GetCrossMesh();
                Material purple = GetFxMaterial(sword.Root);
                Material cyan = GetSmokeMaterial(sword.Root);
                if (mesh != null && purple != null) t.Trail = MakeFxShape("ODMGear_SpearTrail", null, purple, mesh).transform;
                if (mesh != null && cyan != null) t.Wire = MakeFxShape("ODMGear_SpearWire", null, cyan, mesh).transform;
            }
            UpdateSpearVisuals(t);
            _thunders.Add(t);
            Dbg("Thunder spear launched");
        }

        // A copy of every mesh under the spear, keeping its materials (the fx
        // material where it has none). A spear without meshes gets a glowing streak.
        private GameObject MakeSpearVisual(Transform spear, Quaternion turn, Transform fxFrom)
        {
            GameObject go = new GameObject("ODMGear_ThunderSpear");
            go.transform.SetPositionAndRotation(spear.position, spear.rotation);
            int parts = 0;
            foreach (MeshFilter mf in spear.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                MeshRenderer src = mf.GetComponent<MeshRenderer>();
                GameObject part = new GameObject("Part");
                part.transform.SetPositionAndRotation(mf.transform.position, mf.transform.rotation);
                // Scale is set in world terms before parenting with the world pose kept, so each
                // part keeps its world size.
                part.transform.localScale = mf.transform.lossyScale;
                part.transform.SetParent(go.transform, true);
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                MeshRenderer r = part.AddComponent<MeshRenderer>();
                r.sharedMaterial = src != null && src.sharedMaterial != null ? src.sharedMaterial : GetFxMaterial(fxFrom);
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                parts++;
            }
            if (parts == 0)
            {
                Mesh cross = GetCrossMesh();
                Material glow = GetFxMaterial(fxFrom);
                if (cross != null && glow != null)
                    MakeFxShape("Streak", go.transform, glow, cross).transform.localScale = new Vector3(0.05f, 0.05f, 0.4f);
            }
            // Point the copy along its flight.
            go.transform.rotation = turn * go.transform.rotation;
            return go;
        }

        // ------------------------------------------------------------ thunder
        // Spears fly straight until a sphere cast hits something, then stick. A
        // stuck spear is primed when its sword is gone or its auto-fuse runs out,
        // blinks while it charges, and then explodes. Spears that fly out of
        // range explode where they are.
        private void UpdateThunders()
        {
            float step = P.ThunderSpeed.Value * Time.deltaTime;
            float now = Time.time;
            // Walked backwards because entries are removed during the loop.
            for (int i = _thunders.Count - 1; i >= 0; i--)
            {
                Thunder t = _thunders[i];
                try
                {
                    if (t.Stuck)
                    {
                        // A stuck copy is parented to what it hit, so its position is read back
                        // each frame as that thing moves.
                        if (t.Go != null) t.Pos = t.Go.transform.position;
                        UpdateSpearVisuals(t);
                        // A FuseAt of 0 means no auto-fuse; only a lost sword or a released thread
                        // primes the spear then.
                        if (!t.Primed && (t.Sword == null || t.Sword.Root == null ||
                                          (t.FuseAt > 0f && now >= t.FuseAt)))
                            PrimeThunder(t);
                        // The copy blinks fast so you can see it waiting to go.
                        if (t.Primed && t.Go != null)
                        {
                            // Counts 0.06 s slices since priming and shows the copy on even
                            // slices, so it is on for 0.06 s and off for 0.06 s, about eight
                            // blinks a second.
                            bool show = (int)(((now - (t.PrimeAt - P.ThunderPrime.Value)) / 0.06f)) % 2 == 0;
                            if (t.Go.activeSelf != show) t.Go.SetActive(show);
                        }
                        // If what the spear stuck to is destroyed along with the copy, it goes off
                        // at the last known position.
                        if (t.Go == null || (t.Primed && now >= t.PrimeAt))
                        {
                            _thunders.RemoveAt(i);
                            // Moved 0.3 m out along the surface normal so the blast centre sits in
                            // front of the surface, not inside it.
                            Detonate(t, t.Pos + t.HitNormal * 0.3f);
                        }
                        continue;
                    }
                    if (t.Go == null)
                    {
                        _thunders.RemoveAt(i);
                        DestroyThunder(t);
                        continue;
                    }
                    // The first cast starts PushDelay behind the spear; later ones start at it.
                    float shoved = t.First ? PushDelay : 0f;
                    t.First = false;
                    // The player can't count as a hit during the first metre of flight, even with
                    // ThunderHurtsPlayer on.
                    bool hurtsPlayer = P.ThunderHurtsPlayer.Value && t.Traveled >= 1f;
                    // The cast covers this frame's whole step, so a fast spear can't pass through
                    // thin things between frames. At 60 m/s and 90 fps that is about 0.67 m.
                    if (RaycastIgnoring(t.Pos - t.Dir * shoved, t.Dir, step + shoved, t.IgnoreRoot,
                                        out RaycastHit h, ThunderRadiusOfSpear, !hurtsPlayer))
                    {
                        Stick(t, h);
                        continue;
                    }

                    t.Pos += t.Dir * step;
                    t.Traveled += step;
                    t.Go.transform.position = t.Pos;
                    UpdateSpearVisuals(t);

                    if (t.Traveled >= ThunderRange)
                    {
                        _thunders.RemoveAt(i);
                        Detonate(t, t.Pos);
                    }
                }
                catch (Exception e)
                {
                    LoggerInstance.Warning("Thunder spear update failed: " + e.Message);
                    DestroyThunder(t);
                    // The spear may already have been taken out of the list before the throw, and
                    // after a removal index i holds a different entry, so only remove it if it is
                    // still this one.
                    if (i < _thunders.Count && ReferenceEquals(_thunders[i], t)) _thunders.RemoveAt(i);
                }
            }
        }

        // Prime every not-yet-primed spear fired from this sword.
        private int ReleaseThreads(SwordState sword)
        {
            int released = 0;
            foreach (Thunder t in _thunders)
            {
                // Flying spears are primed too, and priming marks them stuck, so they stop where
                // they are.
                if (ReferenceEquals(t.Sword, sword) && !t.Primed) { PrimeThunder(t); released++; }
            }
            if (released > 0)
            {
                PlayOneShotSfx(_thunderClick);
                Dbg($"Thunder spears: thread released on {released}");
            }
            return released;
        }

        private void PrimeThunder(Thunder t)
        {
            t.Primed = true;
            t.Stuck = true;    // hold perfectly still while they charge
            // A negative prime time counts as zero, so the spear goes off on the next update.
            t.PrimeAt = Time.time + Mathf.Max(0f, P.ThunderPrime.Value);
            // No wire and no trail while it charges.
            if (t.Wire != null) t.Wire.gameObject.SetActive(false);
            if (t.Trail != null) t.Trail.gameObject.SetActive(false);
        }

        private void Stick(Thunder t, RaycastHit hit)
        {
            t.Stuck = true;
            // With AutoFuse at zero or below, FuseAt stays 0 and the fuse never runs out.
            t.FuseAt = P.ThunderAutoFuse.Value > 0f
                     ? Time.time + P.ThunderAutoFuse.Value : 0f;
            t.HitNormal = hit.normal.sqrMagnitude > 1e-4f ? hit.normal.normalized : -t.Dir;
            // Back off a little along the flight so the spear rests just out of the surface.
            t.Pos = hit.point - t.Dir * 0.25f;
            t.Go.transform.position = t.Pos;
            // Parenting keeps the world pose; a failure leaves the copy unparented at the rest
            // point.
            try { if (hit.collider != null) t.Go.transform.SetParent(hit.collider.transform, true); } catch { }
            if (t.Trail != null) t.Trail.gameObject.SetActive(false);
            UpdateSpearVisuals(t);
        }

        // The trail behind a flying spear, and the wire from the sword to the
        // spear until it is primed; the wire hides when too short or too long.
        private void UpdateSpearVisuals(Thunder t)
        {
            if (t.Trail != null && !t.Stuck)
            {
                // The trail is the distance flown plus PushDelay, kept between 0.05 and 3 m and
                // centred half its length behind the spear; after 5 m it is 3 m long, centred 1.5
                // m back.
                float head = Mathf.Max(0.05f, Mathf.Min(t.Traveled + PushDelay, SpearTrailLength));
                StretchShape(t.Trail, t.Pos - t.Dir * (head * 0.5f), t.Dir, head, 0.03f);
            }
            if (t.Wire == null || t.Primed) return;
            Vector3 anchor = t.WireFrom != null ? t.WireFrom.position : t.Pos;
            Vector3 to = t.Pos - anchor;
            float len = to.magnitude;
            // The wire hides when it has no anchor, or is under 5 cm or over WireMaxLength long.
            if (t.WireFrom == null || len < 0.05f || len > WireMaxLength)
            {
                if (t.Wire.gameObject.activeSelf) t.Wire.gameObject.SetActive(false);
                return;
            }
            StretchShape(t.Wire, anchor + to * 0.5f, to / len, len, WireThickness);
        }

        private static void StretchShape(Transform shape, Vector3 centre, Vector3 dir, float length, float thickness)
        {
            if (!shape.gameObject.activeSelf) shape.gameObject.SetActive(true);
            // Z scale carries the length, so the shape, placed at the midpoint, spans from anchor
            // to spear.
            shape.SetPositionAndRotation(centre, Quaternion.LookRotation(dir));
            shape.localScale = new Vector3(thickness, thickness, length);
        }

        private static void DestroyThunder(Thunder t)
        {
            if (t.Go != null) UnityEngine.Object.Destroy(t.Go);
            if (t.Trail != null) UnityEngine.Object.Destroy(t.Trail.gameObject);
            if (t.Wire != null) UnityEngine.Object.Destroy(t.Wire.gameObject);
        }

        private void Detonate(Thunder t, Vector3 pos)
        {
            DestroyThunder(t);
            try { Explode(pos, t.Dir, t.FxFrom); }
            catch (Exception e) { LoggerInstance.Warning("Thunder spear blast failed: " + e.Message); }
        }

        // Shove and damage everything within the blast radius, then show the blast.
        // A blast close in time and place to the last one skips its sound.
        private void Explode(Vector3 pos, Vector3 dir, Transform fxFrom)
        {
            float radius = P.ThunderRadius.Value;
            if (radius <= 0f) return;

            // Each blast is compared with the one just before it, so spears going off together
            // within 0.2 s and 3 m play one sound, while their visuals still show.
            bool dup = Time.time - _lastBlastTime < 0.2f && (pos - _lastBlastPos).sqrMagnitude < 3f * 3f;
            _lastBlastPos = pos;
            _lastBlastTime = Time.time;

            Il2CppReferenceArray<Collider> hits =
                Physics.OverlapSphere(pos, radius, ~0, QueryTriggerInteraction.Ignore);
            int n = Math.Min(hits.Length, BlastBufferSize);
            Dbg(string.Format("Thunder blast at {0}: {1} colliders within {2} m", pos, n, radius));

            bool hurtsPlayer = P.ThunderHurtsPlayer.Value;
            bool throughWalls = P.ThunderThroughWalls.Value;
            float force = P.ThunderForce.Value;
            // Cleared per blast, so each rigidbody is shoved once and each target damaged once,
            // however many of its colliders are in range.
            _blastSeen.Clear();

            for (int i = 0; i < n; i++)
            {
                Collider col = hits[i];
                if (col == null) continue;
                // With player damage off, the local rig's colliders get neither shove nor damage.
                if (!hurtsPlayer && _rig != null && col.transform.IsChildOf(_rig.transform)) continue;

                // The nearest bounds point drives the wall check, the push direction and the
                // falloff distance.
                Vector3 closest = col.bounds.ClosestPoint(pos);
                // One shove per rigidbody per blast.
                if (!throughWalls && Shielded(pos, closest)) continue;
                if (force > 0f)
                {
                    Rigidbody crb = col.attachedRigidbody;
                    if (crb != null && !crb.isKinematic && _blastSeen.Add(crb.GetInstanceID()))
                        crb.AddExplosionForce(force, pos, radius, P.ThunderLift.Value, ForceMode.VelocityChange);
                }
                int target = BlastTarget(col, out int targetID);
                // Kinds as read here: 0 is skipped, 1 depends on ThunderKillsNpcs, 2 on the player
                // settings, 3 on ThunderBreaksObjects.
                if (target == 0 || !_blastSeen.Add(targetID)) continue;
                if (target == 1 && !P.ThunderKillsNpcs.Value) continue;
                if (target == 2 && !hurtsPlayer && col.GetComponentInParent<RigManager>() == _rig) continue;
                if (target == 2 && col.GetComponentInParent<RigManager>() != _rig && !P.ThunderKillsPlayers.Value) continue;
                if (target == 3 && !P.ThunderBreaksObjects.Value) continue;

                Vector3 away = closest - pos;
                Vector3 normal = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.up;
                float distance = away.magnitude;
                // Damage falls off linearly toward the edge by the falloff fraction. Damage 100,
                // radius 10, distance 5 and falloff 0.5 give 100 * (1 - 0.5 * 0.5) = 75. Falloff 0
                // deals full damage everywhere.
                float amount = P.ThunderDamage.Value * (1f - Mathf.Clamp01(distance / radius) * Mathf.Clamp01(P.ThunderFalloff.Value));
                if (amount <= 0f) continue;
                DealDamage(col, closest, normal, dir, amount, hurtsPlayer, out _);
            }

            // Send the blast to the other players before showing it locally.
            Dbg("Thunder blast: damage done, showing the blast");
            NetSendBlast(pos, radius);
            SpawnBlast(pos, radius, fxFrom, dup);
            if (!dup) PlayBlastAt(pos);
        }

        // Whether any collider lies between the blast and the point. Points closer
        // than 30 cm are never shielded, and the ray stops short of the point so
        // the thing being hit doesn't block its own blast.
        private static bool Shielded(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float dist = d.magnitude;
            // Points under 30 cm away skip the ray, so the ray, 10 cm short of the point, keeps a
            // positive length.
            if (dist < 0.3f) return false;
            return Physics.Raycast(from, d / dist, dist - 0.1f, ~0, QueryTriggerInteraction.Ignore);
        }
    }
}
