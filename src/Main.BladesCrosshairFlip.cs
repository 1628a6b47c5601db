using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Collider   = UnityEngine.Collider;
using Time       = UnityEngine.Time;
using PhysicsRig = Il2CppSLZ.Marrow.PhysicsRig;
using Rig        = Il2CppSLZ.Marrow.Rig;
using Random     = UnityEngine.Random;

namespace AOTPack
{
    public partial class Main : MelonMod
    {
        // ------------------------------------------------------------------ swords

        // Release the physical joints of everything the sword has impaled, then destroy them.
        private void ReleaseImpales(SwordState st)
        {
            if (st == null || st.Root == null)
                return;
            if (st.SS == null)
                st.SS = st.Root.GetComponentInChildren<StabSlash>(true);
            if (st.SS == null)
                return;

            var points = st.SS.stabPoints;
            if (points != null)
            {
                foreach (var sp in points)
                {
                    if (sp == null) continue;
                    ReleaseJoints(sp.stabJoints,
                                  j => j.joint,
                                  i => sp.UnStab(i, true),
                                  "Stab");
                }
            }

            var blades = st.SS.slashBlades;
            if (blades != null)
            {
                foreach (var sb in blades)
                {
                    if (sb == null) continue;
                    ReleaseJoints(sb.bladeJoints,
                                  j => j.joint,
                                  i => sb.UnSlash(i, true),
                                  "Slash");
                }
            }

            // Flushes transform changes into the physics scene, so the debris spawned right after
            // in DetachAll and any later query see the released state.
            Physics.SyncTransforms();
        }

        private void ReleaseJoints<T>(Il2CppReferenceArray<T> joints,
                                      Func<T, UnityEngine.Object> jointOf,
                                      Action<int> unrelease,
                                      string what) where T : Il2CppObjectBase
        {
            if (joints == null)
                return;

            // Tear down last-in, first-out.
            for (int i = joints.Length - 1; i >= 0; i--)
            {
                try
                {
                    T wrapper = joints[i];
                    // A null wrapper or an already destroyed joint skips the index entirely, and
                    // unrelease is not called for it.
                    UnityEngine.Object joint = wrapper != null ? jointOf(wrapper) : null;
                    if (joint == null)
                        continue;

                    // `UnStab`/`UnSlash` can throw; destroying the joint is what
                    // actually releases the pose, so it still has to happen.
                    try { unrelease(i); }
                    catch (Exception e)
                    {
                        LoggerInstance.Warning(what + " release failed: " + e.Message);
                    }

                    // Checked again because unrelease may already have destroyed the joint.
                    // Unity's == reports a destroyed object as null.
                    if (joint != null)
                        UnityEngine.Object.Destroy(joint);
                }
                catch (Exception e)
                {
                    // Catching per index keeps the loop going, so one bad joint does not leave the
                    // lower-indexed ones attached.
                    LoggerInstance.Warning("Couldn't release a " + what.ToLowerInvariant() +
                                           " joint: " + e.Message);
                }
            }
        }

        /// <summary>Show the ODM blades from cached chunks. False if already drawn or nothing is cached.</summary>
        private bool DrawBlades(SwordState st)
        {
            // Already assembled, or no blade pieces cached yet.
            if (st.HasBlades || st.Chunks.Count == 0)
                return false;

            foreach (var ch in st.Chunks)
            {
                if (ch.T == null) continue;
                ch.T.gameObject.SetActive(true);
                ch.Equipped = true;
            }

            EnsureStabSlashActive(st);
            ApplyColliders(st);
            return true;
        }

        /// <summary>
        /// Release anything impaled, drop the drawn blades as debris, hide the chunks and
        /// flag the sword to leave the mode.
        /// </summary>
        private void DetachAll(SwordState st)
        {
            // Runs first, while the chunks are still active, so the joints are torn down before
            // anything is hidden or copied.
            ReleaseImpales(st);

            if (st.HasBlades)
                SpawnDebrisBundle(st, 0.4f);

            foreach (var ch in st.Chunks)
            {
                if (ch.Equipped && ch.T != null)
                    ch.T.gameObject.SetActive(false);
                // Cleared even when T is null, so a dead chunk never counts as equipped again.
                ch.Equipped = false;
            }

            st.NeedExit = true;
            // Runs last so it sees the cleared Equipped flags.
            ApplyColliders(st);
        }

        // Copies every equipped chunk into one loose bundle that falls away from the sword.
        private void SpawnDebrisBundle(SwordState st, float kick)
        {
            GameObject bundle = new GameObject("ODMGear_BladeBundle");
            bundle.transform.SetPositionAndRotation(st.Root.position, st.Root.rotation);
            bundle.transform.localScale = Vector3.one;

            var debris = new Debris { Go = bundle };
            Vector3 center = Vector3.zero;
            int part = 0;

            foreach (var ch in st.Chunks)
            {
                if (!ch.Equipped || ch.T == null) continue;
                GameObject segment = UnityEngine.Object.Instantiate(
                    ch.T.gameObject,
                    ch.T.position,
                    ch.T.rotation);
                segment.transform.SetParent(bundle.transform, true);
                // The bundle has no parent and unit scale, so a local scale equal to the source's
                // world scale reproduces the chunk's size.
                segment.transform.localScale = ch.T.lossyScale;
                segment.SetActive(true);

                // The copies ride on the bundle's single rigidbody.
                foreach (var body in segment.GetComponentsInChildren<Rigidbody>(true))
                    if (body != null)
                        UnityEngine.Object.Destroy(body);
                AddDebrisColliders(segment.transform, debris);

                // Averages the source chunk positions. For chunks at x=0 and x=2 the kick is
                // measured from x=1.
                center += ch.T.position;
                part++;
            }

            // No equipped chunk was copied, so the empty bundle is dropped and no debris is
            // registered.
            if (part == 0)
            {
                UnityEngine.Object.Destroy(bundle);
                return;
            }

            FinishDebris(st.Root, st.Rb, debris, center / part, kick);
        }

        // Use the copy's own colliders; fall back to a box around its first mesh.
        private static void AddDebrisColliders(Transform root, Debris debris)
        {
            // Own accumulates across every segment of the bundle. Comparing against the count
            // before this segment decides the box fallback per segment.
            int haveBefore = debris.Own.Count;

            foreach (var c in root.GetComponentsInChildren<Collider>(true))
            {
                if (c == null) continue;
                c.enabled = true;
                debris.Own.Add(c);
            }
            if (debris.Own.Count > haveBefore)
                return;

            var mf = root.GetComponentInChildren<MeshFilter>(true);
            if (mf == null || mf.sharedMesh == null) return;
            // The box goes on the mesh's own object, so the mesh's local bounds line up with it.
            var bc = mf.gameObject.AddComponent<BoxCollider>();
            bc.center = mf.sharedMesh.bounds.center;
            bc.size   = mf.sharedMesh.bounds.size;
            debris.Own.Add(bc);
        }

        private void FinishDebris(Transform sourceRoot, Rigidbody sourceRb,
                                  Debris debris, Vector3 fromPosition, float kick)
        {
            Rigidbody rb = debris.Go.GetComponent<Rigidbody>();
            if (rb == null)
                rb = debris.Go.AddComponent<Rigidbody>();
            rb.isKinematic = false;
            rb.mass = 0.4f;
            rb.useGravity = true;

            Vector3 vel = sourceRb != null ? sourceRb.velocity : Vector3.zero;
            Vector3 away = fromPosition - sourceRoot.position;
            // If the chunks' centre sits on the root (under 1 cm), the bundle is pushed straight
            // up instead of in an undefined direction.
            away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up;
            // Inherits the sword's velocity, adds kick along the away direction, and adds up to
            // 0.6 m/s of random scatter. For example, with the centre 0.5 m ahead and kick 2, that
            // is 2 m/s forward on top of the sword's motion.
            rb.velocity = vel + away * kick + UnityEngine.Random.insideUnitSphere * 0.6f;
            // Up to 5 rad/s of random tumble.
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 5f;

            // Keep the debris from hitting the sword it came from, and for a short
            // while the player as well.
            var mine = sourceRoot.GetComponentsInChildren<Collider>(true);
            foreach (var co in debris.Own)
            {
                foreach (var c in mine)
                {
                    // The Contains check keeps a debris collider from being paired with itself.
                    if (c == null || debris.Own.Contains(c))
                        continue;
                    // Each pair has its own try, so one failed pair does not skip the rest.
                    try { Physics.IgnoreCollision(co, c, true); }
                    catch (Exception e)
                    {
                        LoggerInstance.Warning(
                            "Could not ignore debris/sword collision: " + e.Message);
                    }
                }
            }

            if (_rig != null)
            {
                foreach (var rigCol in _rig.GetComponentsInChildren<Collider>(true))
                {
                    if (rigCol == null)
                        continue;
                    bool ignored = false;
                    foreach (var co in debris.Own)
                    {
                        if (co == null) continue;
                        try { Physics.IgnoreCollision(co, rigCol, true); ignored = true; }
                        catch (Exception e)
                        {
                            LoggerInstance.Warning(
                                "Could not ignore debris/player collision: " + e.Message);
                        }
                    }
                    // Only rig colliders that were actually ignored are recorded, once each, so
                    // the restore undoes exactly those.
                    if (ignored && !debris.IgnoredRig.Contains(rigCol))
                        debris.IgnoredRig.Add(rigCol);
                }
            }

            // Only NaN falls back to 8 s. A negative lifetime destroys the debris on the next
            // UpdateDebris, and infinity keeps it forever.
            float life = P.DebrisLifetime.Value;
            if (float.IsNaN(life))
                life = 8f;
            debris.RestoreAt = Time.time + 1.5f;
            debris.DestroyAt = Time.time + life;
            _debris.Add(debris);
        }

        /// <summary>
        /// Restores only the player pairs. Collisions with the source sword stay ignored for the
        /// debris' whole life.
        /// </summary>
        private static void RestoreDebrisCollisions(Debris d)
        {
            if (d == null) return;
            foreach (var co in d.Own)
            {
                if (co == null) continue;
                foreach (var rigCol in d.IgnoredRig)
                {
                    if (rigCol == null) continue;
                    try { Physics.IgnoreCollision(co, rigCol, false); }
                    catch { }
                }
            }
            // Cleared so a second restore does nothing.
            d.IgnoredRig.Clear();
        }

        private void UpdateDebris()
        {
            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = _debris.Count - 1; i >= 0; i--)
            {
                Debris d = _debris[i];
                // Debris destroyed elsewhere is dropped without a restore.
                if (d.Go == null)
                {
                    _debris.RemoveAt(i);
                    continue;
                }
                // Restore is checked before destroy, so when both fall due in one frame the
                // collisions are restored first.
                if (!d.Restored && Time.time >= d.RestoreAt)
                {
                    RestoreDebrisCollisions(d);
                    d.Restored = true;
                }
                if (Time.time >= d.DestroyAt)
                {
                    UnityEngine.Object.Destroy(d.Go);
                    _debris.RemoveAt(i);
                }
            }
        }

        // ------------------------------------------------------------------ AP crosshair

        /// <summary>
        /// Put the X where a shot from this wire's gun bore or loaded spear would hit.
        /// Hidden when the crosshair is off, nothing is aimed, or nothing is in range.
        /// </summary>
        private void UpdateCrosshair(Wire w)
        {
            Vector3 origin, dir;
            Transform from;
            if (!P.ApCrosshair.Value || !TryGetAim(w, out origin, out dir, out from))
            {
                HideCrosshair(w);
                return;
            }

            var muzzleRoot = w.HeldGO != null ? w.HeldGO.transform.root : null;
            RaycastHit hit;
            // The held item's whole hierarchy is passed so the ray does not stop on the gear
            // itself.
            if (!RaycastIgnoring(origin, dir, BulletRange, muzzleRoot, out hit, 0f, true))
            {
                HideCrosshair(w);
                return;
            }

            GameObject x = GetCrosshair(w, from);
            if (x == null) return;

            // Face the eye and size by eye distance, so the X keeps a steady apparent size.
            Transform head = _rig.physicsRig.m_head;
            Vector3 eye = head != null ? head.position : origin;
            // Lifted 1 cm off the surface along its normal so the mark does not z-fight with it.
            Vector3 point = hit.point + hit.normal * 0.01f;
            Vector3 toEye = eye - point;
            // With the eye on the hit point, LookRotation has no direction. The X is left where it
            // was.
            if (toEye.sqrMagnitude < 0.000001f) return;
            // Scale grows linearly with distance, which keeps the apparent size fixed. At 10 m it
            // is ten times its size at 1 m.
            float scale = toEye.magnitude * 0.03f * P.ApCrosshairSize.Value;

            x.transform.SetPositionAndRotation(point, Quaternion.LookRotation(toEye));
            x.transform.localScale = Vector3.one * scale;
            if (!x.activeSelf) x.SetActive(true);
        }

        /// <summary>The shot line for the crosshair — bore and firing direction for a ready gun,
        /// muzzle and aim direction for a sword loaded with spears. False when this wire has
        /// nothing to aim.</summary>
        private bool TryGetAim(Wire w, out Vector3 origin, out Vector3 dir, out Transform from)
        {
            origin = default; dir = default; from = null;

            var gun = w.Gun;
            if (gun != null)
            {
                // A gun on the wire decides alone. A gun that is not ready returns false even if a
                // sword with spears is also present.
                if (gun.Root == null || gun.FireZone == null || !gun.Ready) return false;
                origin = gun.FireZone.position;
                dir = gun.FireZone.forward;
                from = gun.Root;
                return true;
            }

            var sw = w.Sword;
            if (sw != null && sw.Root != null && sw.SpearCount > 0)
            {
                Transform muzzle = null;
                // Uses the first of the three spear slots that is both loaded and present.
                for (int i = 0; i < 3 && muzzle == null; i++)
                    if (sw.SpearLoaded[i] && sw.Spears[i] != null) muzzle = sw.Spears[i];
                if (muzzle == null) return false;
                origin = muzzle.position;
                // Aim with the controller when that option is on, else along the spear.
                dir = P.ThunderAimController.Value && w.Ctrl != null
                    ? AimDirection(w.Ctrl) : muzzle.forward;
                from = sw.Root;
                return true;
            }

            return false;
        }

        private static void HideCrosshair(Wire w)
        {
            if (w.Crosshair != null && w.Crosshair.activeSelf)
                w.Crosshair.SetActive(false);
        }

        /// <summary>Two thin bars crossed at right angles, built once and cached on the wire.
        /// Starts hidden; <see cref="UpdateCrosshair"/> places it.</summary>
        private GameObject GetCrosshair(Wire w, Transform from)
        {
            if (w.Crosshair != null) return w.Crosshair;

            var mesh = GetCrossMesh();
            var mat = GetCrossMaterial(from);
            if (mesh == null || mat == null) return null;

            var root = new GameObject("ODMGear_Crosshair");

            // Two bars at +45° and -45° form the X.
            foreach (float angle in new[] { 45f, -45f })
            {
                var bar = new GameObject("Bar");
                bar.transform.SetParent(root.transform, false);
                bar.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
                // The unit quad is squeezed to a bar 0.14 times as thick as it is long.
                bar.transform.localScale = new Vector3(1f, 0.14f, 0.02f);
                bar.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = bar.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }

            // Starts hidden. UpdateCrosshair shows it only after a hit.
            root.SetActive(false);
            w.Crosshair = root;
            return root;
        }

        private Mesh GetCrossMesh()
        {
            if (_crossMesh != null) return _crossMesh;
            // Borrow Unity's unit quad mesh, then throw the primitive away.
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _crossMesh = quad.GetComponent<MeshFilter>().sharedMesh;
            // The primitive's sharedMesh is Unity's built-in quad asset, so it outlives the
            // destroyed primitive.
            UnityEngine.Object.DestroyImmediate(quad);
            return _crossMesh;
        }

        /// <summary>A bright, untextured copy of the first material found on the aimed item.
        /// Null until such a material exists.</summary>
        private Material GetCrossMaterial(Transform from)
        {
            // One material is shared by every crosshair and built from whichever aimed item first
            // had a material.
            if (_crossMat != null) return _crossMat;

            Material template = null;
            foreach (var r in from.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.sharedMaterial != null) { template = r.sharedMaterial; break; }
            if (template == null) return null;  // nothing to imitate yet; retry next tick

            Color orange = new Color(1f, 0.1f, 0.08f, 1f);   // red-orange mark
            _crossMat = new Material(template) { name = "ODMGear_Crosshair" };
            // No texture, so the tint shows as it is.
            _crossMat.mainTexture = null;
            // Both colour names are set so the tint applies whether the shader uses _BaseColor or
            // _Color.
            _crossMat.SetColor("_BaseColor", orange);
            _crossMat.SetColor("_Color", orange);
            // Emissive so the mark stays bright.
            _crossMat.EnableKeyword("_EMISSION");
            _crossMat.SetColor("_EmissionColor", orange * 3f);
            _crossMat.SetFloat("_Smoothness", 0f);
            _crossMat.SetFloat("_Metallic", 0f);
            return _crossMat;
        }

        // ------------------------------------------------------------------ body flip

        /// <summary>Either hand holds gear.</summary>
        private bool HoldingGear { get { return _left.Holding || _right.Holding; } }
        /// <summary>Either gear is held or active.</summary>
        private bool GearInUse
        {
            get { return _left.Holding || _right.Holding || _left.Active || _right.Active; }
        }

        /// <summary>
        /// Read the thumbstick each frame. The vertical axis rolls the body nose over nose,
        /// and the horizontal one spins it about its own pelvis-to-head line. A push on the
        /// vertical axis starts a roll when one is allowed.
        /// </summary>
        private void UpdateFlipInput(BaseController stick)
        {
            var phys = _rig != null && _rig.physicsRig != null ? _rig.physicsRig.physG : null;
            bool grounded = phys != null && phys.isGrounded;
            // Air time counts up every frame off the ground. A missing physics rig counts as
            // airborne.
            _airTime = grounded ? 0f : _airTime + Time.deltaTime;

            // Shape each lane: ignore small twitches, re-range out to the rim.
            float forward = 0f;
            float side = 0f;
            if (stick != null && P.FlipEnabled.Value)
            {
                var axis = stick.GetThumbStickAxis();
                forward = ShapeStick(axis.y);
                side    = ShapeStick(axis.x);
            }
            _flipStick = forward;
            _flipTurn = side;

            // Only the vertical axis can start a roll. Sideways input alone only turns a roll
            // already running.
            if (!_flipActive && forward != 0f && CanStartFlip())
                StartFlip();
        }

        /// <summary>Past the deadzone, re-ranged to 0..1 from there, with its own sign back on.</summary>
        private float ShapeStick(float raw)
        {
            // The clamp keeps the divisor at 0.05 or more.
            float dead = Mathf.Clamp(P.FlipDeadzone.Value, 0f, 0.95f);
            float mag = Mathf.Abs(raw);
            // Written as !(mag > dead) so a NaN axis also reads as zero.
            if (!(mag > dead))
                return 0f;
            // For example, with deadzone 0.2 and raw -0.6, the result is -(0.6 - 0.2) / 0.8 =
            // -0.5.
            return Mathf.Sign(raw) * (mag - dead) / (1f - dead);
        }

        private bool CanStartFlip()
        {
            if (!P.FlipEnabled.Value || _rig == null || !HoldingGear)
                return false;
            // No acrobatics while seated.
            if (_rig.activeSeat != null)
                return false;
            // Unless rolls from the ground are allowed, the body must have been airborne for at
            // least 0.12 s.
            if (!P.FlipOnGround.Value && _airTime < 0.12f)
                return false;

            var phys = _rig.physicsRig;
            if (phys == null || phys.torso == null)
                return false;
            // Only from a body that is up and on its ball loco.
            return !phys.torso.shutdown && phys.ballLocoEnabled;
        }

        /// <summary>
        /// Hand the body to the ragdoll solver and start turning it. The legs go physical too, so
        /// a roll ends laid out and comes back up through the normal de-ragdoll path.
        /// </summary>
        private void StartFlip()
        {
            try
            {
                var phys = _rig.physicsRig;

                // The roll axis is horizontal and perpendicular to where the head is looking.
                Vector3 flat = Vector3.ProjectOnPlane(phys.m_head.forward, Vector3.up);
                // Looking straight up or down leaves no horizontal heading, so head-up is tried,
                // then world forward.
                if (flat.sqrMagnitude < 0.0001f)
                    flat = Vector3.ProjectOnPlane(phys.m_head.up, Vector3.up);
                if (flat.sqrMagnitude < 0.0001f)
                    flat = Vector3.forward;
                // Up crossed with the heading gives a horizontal axis to the right. A heading of
                // +Z gives +X.
                _flipAxis = Vector3.Cross(Vector3.up, flat.normalized).normalized;

                phys.RagdollRig();          // servos off, rigidbodies loose
                phys.DisableBallLoco();     // keyframed ball loco off; it is zeroMotion while ragdolled, which overrides any velocity we set
                phys.PhysicalLegs();
                phys.legLf.ShutdownLimb();
                phys.legRt.ShutdownLimb();

                // Cache the whole rig so the spin reaches feet too, and the core separately.
                _flipBodies = phys.GetComponentsInChildren<Rigidbody>(true);
                // Recorded after the ragdoll calls as a baseline. StepFlip drops the flip if
                // anything else changes it.
                _flipBaseShutdown = phys.torso.shutdown;
                // The core is the existing body parts plus both legs' upper, lower and end bodies.
                // HoldBody stills only these.
                var core = new List<Rigidbody>(_bodyParts);
                foreach (var limb in new[] { phys.legLf, phys.legRt })
                {
                    if (limb == null) continue;
                    core.Add(limb.rbUpper);
                    core.Add(limb.rbLower);
                    core.Add(limb.rbEnd);
                }
                _flipCore = core.ToArray();

                _flipActive = true;
                _flipOmega = 0f;
                _turnOmega = 0f;
                _landedFor = 0f;
                Dbg($"Flip started ({_flipBodies.Length} bodies)");
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("Couldn't start a flip: " + e.Message);
                // If the throw came before _flipActive was set, EndFlip only clears the
                // bookkeeping.
                EndFlip();
            }
        }

        /// <summary>
        /// Reset the roll bookkeeping and, if a flip was actually running, hand the body back to
        /// the keyframed loco and stand it up.
        /// </summary>
        private void EndFlip()
        {
            // Captured before ResetFlipState clears it.
            bool wasActive = _flipActive;
            ResetFlipState();
            if (!wasActive || _rig == null)
                return;

            try
            {
                var phys = _rig.physicsRig;
                if (phys != null)
                {
                    // Read the tilt before the rig is turned back on.
                    var pelvis = phys.m_pelvis.transform;
                    Quaternion tilt = Quaternion.FromToRotation(BodyUp(phys), Vector3.up);

                    phys.TurnOnRig();        // de-ragdoll, motors back on and keeping the pose

                    // Stand the knee and feet targets upright under the pelvis.
                    phys.UnRagdollRig();
                    // The tilt turns body-up onto world up. Applied to the pelvis rotation, it
                    // gives an upright pose that keeps the heading.
                    Quaternion upright = tilt * pelvis.rotation;
                    phys.knee.transform.SetPositionAndRotation(pelvis.position, upright);
                    phys.feet.transform.SetPositionAndRotation(pelvis.position, upright);

                    if (!phys.ballLocoEnabled)
                        phys.EnableBallLoco();

                    // Drop any leftover spin so it does not bleed into standing up.
                    foreach (var rb in phys.GetComponentsInChildren<Rigidbody>(true))
                    {
                        // Only simulated bodies get their spin cleared.
                        if (rb == null || rb.isKinematic)
                            continue;
                        rb.angularVelocity = Vector3.zero;
                    }
                }

                StandViewUp();
                Dbg($"Flip ended (ball loco on={phys != null && phys.ballLocoEnabled})");
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("Couldn't end the flip cleanly: " + e.Message);
            }
        }

        private void ResetFlipState()
        {
            _flipActive = false;
            _flipOmega = 0f;
            _turnOmega = 0f;
            _flipStick = 0f;
            _flipTurn = 0f;
            _landedFor = 0f;
            _airTime = 0f;
            // Empty arrays rather than null, so the loops in HoldBody and SpinBody always have
            // something to iterate.
            _flipBodies = new Rigidbody[0];
            _flipCore = new Rigidbody[0];
        }

        /// <summary>
        /// Turn the body while the roll is running, following the stick. Once the stick is
        /// neutral and the body has lain near the ground for a moment, it is turned back
        /// upright and the flip ends.
        /// </summary>
        private void StepFlip(float dt)
        {
            if (!_flipActive)
                return;

            var phys = _rig != null ? _rig.physicsRig : null;
            if (phys == null || phys.torso == null)
            {
                ResetFlipState();
                return;
            }

            // Give up if something outside the flip set the rig back up while we are still here.
            if (phys.ballLocoEnabled)
            {
                Dbg("Flip dropped: something else restored the rig");
                ResetFlipState();
                return;
            }
            if (phys.torso.shutdown != _flipBaseShutdown)
            {
                Dbg("Flip dropped: something else ragdolled or restored the torso");
                ResetFlipState();
                return;
            }

            // No stick commands once the gear is put away or the player is seated.
            bool commanding = P.FlipEnabled.Value && HoldingGear
                && _rig.activeSeat == null;
            Vector3 up = BodyUp(phys);

            float wantOmega = commanding ? _flipStick * P.FlipMaxSpeed.Value : 0f;
            float wantTurn  = commanding ? _flipTurn * P.FlipTurnSpeed.Value : 0f;

            // The body stands up only after the stick has been idle and the body has stayed near
            // the ground for 0.12 s straight. Leaving the ground resets the timer.
            bool idle = wantOmega == 0f && wantTurn == 0f;
            _landedFor = NearGround(phys) ? _landedFor + dt : 0f;
            if (idle && _landedFor >= 0.12f)
            {
                float lean = Vector3.Angle(up, Vector3.up);
                // Within 20° of vertical counts as upright enough to end the flip.
                if (lean < 20f)
                {
                    EndFlip();
                    return;
                }
                // Turn the body back toward upright, faster the further it leans.
                Vector3 horiz = Vector3.Cross(up, Vector3.up).normalized;
                // The rate is eight times the lean, capped at 360°/s, then converted to rad/s. A
                // 30° lean turns at 240°/s, and 45° or more hits the cap.
                float speed = Mathf.Clamp(lean * 8f, 0f, 360f) * Mathf.Deg2Rad;
                _flipOmega = 0f;
                _turnOmega = 0f;
                SpinBody(phys, horiz * speed);
                return;
            }

            // Ease toward the wanted rates rather than snapping, so the spin starts and stops
            // smoothly.
            float step = Mathf.Max(1f, P.FlipResponse.Value) * dt;
            _flipOmega = Mathf.MoveTowards(_flipOmega, wantOmega, step);
            _turnOmega = Mathf.MoveTowards(_turnOmega, wantTurn, step);

            // Stopped: hold the core still rather than spinning it at a trickle.
            if (Mathf.Abs(_flipOmega) < 0.01f && Mathf.Abs(_turnOmega) < 0.01f)
            {
                HoldBody(phys);
                return;
            }

            // Turning swings the roll axis round with the body, kept perpendicular to body up.
            _flipAxis = Quaternion.AngleAxis(_turnOmega * dt, up) * _flipAxis;
            // Re-projected and normalised so rounding never lets the roll axis drift off
            // perpendicular to body up.
            _flipAxis = Vector3.ProjectOnPlane(_flipAxis, up).normalized;

            // Rigidbody angular velocity is in rad/s, hence the conversion from the °/s rates.
            Vector3 omega = _flipAxis * (_flipOmega * Mathf.Deg2Rad)
                + up * (_turnOmega * Mathf.Deg2Rad);
            SpinBody(phys, omega);
        }

        /// <summary>World-space up for the body — pelvis to head.</summary>
        private static Vector3 BodyUp(PhysicsRig phys)
        {
            Vector3 up = phys.m_head.position - phys.torso._pelvisRb.position;
            // A head on top of the pelvis has no direction and falls back to world up.
            return up.sqrMagnitude < 0.0001f ? Vector3.up : up.normalized;
        }

        /// <summary>Near enough the ground to end the roll standing.</summary>
        private bool NearGround(PhysicsRig phys)
        {
            // Cast down from the pelvis, ignoring the held gear.
            Rigidbody pelvis = phys.torso._pelvisRb;
            if (pelvis == null)
                return false;

            var held = _left.HeldGO != null ? _left.HeldGO.transform.root
                : _right.HeldGO != null ? _right.HeldGO.transform.root : null;
            RaycastHit hit;
            // Looks 1.1 m straight down from the pelvis.
            return RaycastIgnoring(pelvis.position, Vector3.down, 1.1f, held, out hit, 0.12f, true);
        }

        /// <summary>Hold the core bodies with no spin.</summary>
        private void HoldBody(PhysicsRig phys)
        {
            Rigidbody pelvis = phys.torso._pelvisRb;
            if (pelvis == null)
                return;

            Vector3 com = pelvis.worldCenterOfMass;
            Vector3 fallback = pelvis.velocity;
            foreach (var rb in _flipCore)
                SpinOne(rb, com, fallback, Vector3.zero);
        }

        /// <summary>
        /// Spin the loose body parts about the pelvis, and each hand's sword or gun with them.
        /// </summary>
        private void SpinBody(PhysicsRig phys, Vector3 omega)
        {
            Rigidbody pelvis = phys.torso._pelvisRb;
            if (pelvis == null)
                return;

            Vector3 com = pelvis.worldCenterOfMass;
            Vector3 fallback = pelvis.velocity;
            foreach (var rb in _flipBodies)
                SpinOne(rb, com, fallback, omega);

            // Each hand's sword, or else its gun, turns with the body.
            SpinOne(_left.Sword  != null ? _left.Sword.Rb  : _left.Gun  != null ? _left.Gun.Rb  : null, com, fallback, omega);
            SpinOne(_right.Sword != null ? _right.Sword.Rb : _right.Gun != null ? _right.Gun.Rb : null, com, fallback, omega);
        }
    }
}
