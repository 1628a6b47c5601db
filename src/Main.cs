/*
 * Runs the AP gun and the S4 in a partial MelonMod class. It spots a held gun and builds its
 * GunState, turns trigger input into either a hook shot or a pellet, and flies pellets with a cast
 * every frame. When a pellet hits, it deals damage, queues knockback and draws blood and a decal.
 * A shot runs HandleGunTrigger, then FireBullet, then LaunchBullet, which adds a Bullet to
 * _bullets. UpdateBullets steps each pellet and passes hits to OnBulletHit, which calls DealDamage
 * and SpawnBlood at once but only queues a Push in _pushes for ProcessPushes to apply later.
 * GunState objects are cached in _guns by their root's instance id.
 */
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.VFX;
using MelonLoader;

namespace AOTPack
{
    public partial class Main : MelonMod
    {
        // AP gun bullets fly at 90 m/s
        const float BulletSpeed = 90f;
        // a pellet is dropped once it has travelled this far
        const float BulletRange = 60f;
        // knockback lands this long after the hit; the first step of a pellet also looks back this far
        const float PushDelay = 0.1f;
        // until the pellet has travelled this far it can't hurt the shooter
        const float SelfHitDistance = 0.4f;

        private UnityEngine.Audio.AudioMixerGroup _mixerGroup;
        private float _nextMixerSearch;
        private float _nextGasErrorLog;
        private bool _gasActive;
        private bool _gasBoostHeld;
        const float BladeBoxSizeMultiplier = 1.5f;
        private float _nextSwordPrune;
        private Mesh _crossMesh;
        private Material _crossMat;
        private bool _flipActive;
        private float _flipStick;
        private float _flipTurn;
        private float _flipOmega;
        private float _turnOmega;
        private float _landedFor;
        private float _airTime;
        private Vector3 _flipAxis;
        private bool _flipBaseShutdown;
        const float FlashSeconds = 0.05f;
        const float FlashBase = 0.03f;
        const float TrailLength = 2.5f;
        const float TrailThickness = 0.012f;
        private Material _fxMat;
        private Mesh _sphereMesh;
        const string OriginL = "ODM_Origin_L";
        const string OriginR = "ODM_Origin_R";
        const string HookL = "ODM_Hook_L";
        const string HookR = "ODM_Hook_R";
        const string RopeL = "ODM_Rope_L";
        const string RopeR = "ODM_Rope_R";
        const float SteerMaxSpeed = 22f;
        const float BladeBoxInterval = 0.033333335f;
        const float LobbyBladeBoxInterval = 0.05f;
        /// <summary>
        /// Settings whose Value is read at the moment of use, so a changed knockback, blood or
        /// damage setting applies to the next shot or push without any reload here.
        /// </summary>
        private Prefs P;
        private RigManager _rig;
        private System.Reflection.PropertyInfo _fusionLoggedInProperty;
        private bool _fusionNetworked;
        private bool _fusionPresent;
        private float _nextRigSearch;
        private float _nextPartSearch;
        private float _nextFusionCheck;
        private int _avatarKey;
        private float _nextPhysicsErrorLog;
        public static Main Instance;
        private bool _netReady;
        private float _nextNetRegister;
        private float _nextNetSync;
        private float _nextNetWarn;
        private PlayerDamageReceiver _localReceiver;
        const float RopeStiffness = 12f;
        const float RopeMaxCorrection = 15f;
        const float RopeMaxStep = 30f;
        const float PullDeadSpeed = 0.25f;
        private OpenControllerRig _openRig;
        const float ThunderRange = 120f;
        const float ThunderRadiusOfSpear = 0.08f;
        const int BlastBufferSize = 96;
        const float SpearTrailLength = 3f;
        const float WireThickness = 0.006f;
        const float WireMaxLength = 80f;
        private int _blastSourceIndex;
        private Material _smokeMat;
        private Vector3 _lastBlastPos;
        const int MaxSegments = 16;
        const int LobbyMaxSegments = 8;
        const float MinSegmentLength = 2f;
        const float LobbyMinSegmentLength = 4f;

        // fires one round from the held gun if it's ready
        void FireBullet(Wire w, BaseController ctrl)
        {
            // Ready alone decides whether anything happens. A refused shot only logs, using the S4
            // wording just when the gun exists and is an S4, and leaves ammo and the fired flag
            // untouched.
            GunState gun = w.Gun;
            if (gun == null || !gun.Ready)
            {
                Dbg(gun == null || !gun.IsS4
                    ? "AP shot ignored: barrel mounted=" + (gun != null && gun.HasBarrel)
                        + ", already fired=" + (gun != null && gun.Fired)
                    : "AP S4 shot ignored: out of rounds, reload at the leg zone");
                return;
            }
            // An S4 spends one round per shot. The AP gun instead marks its single barrel shot as
            // spent, and SetBarrel clears that on the next mount or eject.
            if (gun.IsS4)
            {
                gun.Ammo--;
                PlayOneShotSfx(_s4Shot);
            }
            else
            {
                gun.Fired = true;
                PlayOneShotSfx(_apShot);
            }
            Vector3 origin;
            Quaternion ray;
            // A muzzle transform gives both position and direction. Without one, the pellet leaves
            // from the controller along AimDirection.
            if (gun.FireZone != null)
            {
                origin = gun.FireZone.position;
                ray = gun.FireZone.rotation;
            }
            else
            {
                origin = ctrl.transform.position;
                ray = Quaternion.LookRotation(AimDirection(ctrl));
            }
            FlashMuzzle(gun);
            Dbg("AP shot: firing from " + (gun.FireZone != null ? gun.FireZone.name : "controller")
                + (gun.IsS4 ? ", " + gun.Ammo + " rounds left" : ""));
            // The sent shot, the recoil and the local pellet all use the same vector, the rotation
            // applied to Vector3.forward, so they share one direction.
            NetSendShot(gun, origin, ray * Vector3.forward);
            ApplyRecoil(w, ctrl, ray * Vector3.forward, gun.IsS4 ? P.S4Recoil.Value : 1f);
            // The held object's root is passed as the root for the casts to ignore. Damage is a
            // percentage: the S4 setting for an S4, the AP pellet setting otherwise.
            LaunchBullet(gun, origin, ray, w.HeldGO != null ? w.HeldGO.transform.root : null,
                gun.IsS4 ? P.S4Damage.Value : P.ApPelletDamage.Value);
        }

        // twist the hand and the gun with the muzzle's kick, and push the body back
        void ApplyRecoil(Wire w, BaseController ctrl, Vector3 forward, float scale)
        {
            // Both forces use VelocityChange, so mass plays no part. For example, a twist setting
            // of 3 at S4 scale 0.5 gives the hand and the gun 1.5 rad/s each about the
            // controller's left axis.
            float twist = P.ApRecoilTwist.Value * scale;
            if (twist > 0f)
            {
                Vector3 torque = -ctrl.transform.right * twist;
                if (w.Hand != null && w.Hand.rb != null) w.Hand.rb.AddTorque(torque, ForceMode.VelocityChange);
                if (w.Gun != null && w.Gun.Rb != null) w.Gun.Rb.AddTorque(torque, ForceMode.VelocityChange);
            }
            // Each body part in _bodyParts gets the same backward speed change. For example,
            // ApRecoil 2 at scale 1 takes 2 m/s off along the shot direction from every part.
            float push = P.ApRecoil.Value * scale;
            if (push > 0f)
                foreach (Rigidbody r in _bodyParts)
                    if (r != null) r.AddForce(-forward * push, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Builds a Bullet and adds it to _bullets. The pellet itself is a point moved by
        /// StepBullet, and the cloned BulletRoot, when the gun has one, is only a shell that
        /// follows it. Visual pellets fly and stop like real ones, but their hits do nothing.
        /// </summary>
        void LaunchBullet(GunState gun, Vector3 origin, Quaternion rotation, Transform ignoreRoot,
            float damagePercent, bool visual = false)
        {
            // Without a BulletRoot, Radius keeps the value the Bullet class starts with, and only
            // the trail from MakeTrail is drawn.
            Bullet b = new Bullet
            {
                Gun = gun,
                IgnoreRoot = ignoreRoot,
                DamagePercent = damagePercent,
                Visual = visual,
                Pos = origin,
                Dir = (rotation * Vector3.forward).normalized,
            };
            if (gun.BulletRoot != null)
            {
                GameObject go = Object.Instantiate(gun.BulletRoot.gameObject, origin, rotation);
                // The clone is instantiated with no parent, so setting its localScale to the
                // source's lossyScale keeps its world size.
                go.transform.localScale = gun.BulletRoot.lossyScale; // keep the clone's literal scale
                go.SetActive(true);
                SphereCollider sc = go.GetComponentInChildren<SphereCollider>(true);
                CapsuleCollider cc = go.GetComponentInChildren<CapsuleCollider>(true);
                Vector3 shellScale = go.transform.lossyScale;
                // The largest axis of the clone's world scale turns the collider's local radius
                // into a world radius. With neither a sphere nor a capsule collider, the radius
                // falls back to 0.02.
                float scale = Mathf.Max(shellScale.x, Mathf.Max(shellScale.y, shellScale.z));
                float r = sc != null ? sc.radius * scale : cc != null ? cc.radius * scale : 0.02f;
                // The radius stays between 0.005 and 0.1. For example, a sphere of radius 0.5 on a
                // shell of scale 0.1 gives 0.05.
                b.Radius = Mathf.Clamp(r, 0.005f, 0.1f);
                // With all the clone's colliders off, the shell stays out of the casts, so hits
                // come only from RaycastIgnoring in StepBullet.
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                    if (c != null) c.enabled = false; // decorative only, no physics
                b.Go = go;
                b.T = go.transform;
            }
            b.Trail = MakeTrail(gun);
            // The trail is placed once at launch, so it shows before the first step.
            if (b.Trail != null) UpdateTrail(b);
            _bullets.Add(b);
        }

        /// <summary>
        /// Walks _bullets backwards so that RemoveAt on a finished pellet does not shift the
        /// entries still to visit. A pellet that hit something or went out of range loses its shell
        /// and trail along with its list entry.
        /// </summary>
        void UpdateBullets()
        {
            float dt = Time.deltaTime;
            for (int i = _bullets.Count - 1; i >= 0; i--)
            {
                Bullet b = _bullets[i];
                if (!StepBullet(b, dt))
                {
                    if (b.Go != null) Object.Destroy(b.Go);
                    if (b.Trail != null) Object.Destroy(b.Trail.gameObject);
                    _bullets.RemoveAt(i);
                }
            }
        }

        // moves the pellet one frame; the first step looks back a little so targets right at the muzzle
        // still register; returns false once it hit something or ran out of range
        bool StepBullet(Bullet b, float dt)
        {
            // At 90 m/s a frame of 1/90 s moves the pellet 1 m, so the 60 m range lasts about two
            // thirds of a second at any frame rate. PushDelay is reused here as a distance: the
            // first cast starts 0.1 m behind the origin and covers the step plus 0.1 m.
            float step = BulletSpeed * dt;
            float back = b.First ? PushDelay : 0f;
            b.First = false;
            // The shooter can be hit only when ApHurtsPlayer is on and the pellet has already
            // covered 0.4 m. Until then the negation of this flag goes to RaycastIgnoring as its
            // last argument.
            bool canHurtShooter = P.ApHurtsPlayer.Value && b.Traveled >= SelfHitDistance;
            if (RaycastIgnoring(b.Pos - b.Dir * back, b.Dir, step + back, b.IgnoreRoot,
                out RaycastHit hit, b.Radius, !canHurtShooter))
            {
                OnBulletHit(b, hit);
                return false;
            }
            // The pellet moves only after a miss, so on a hit it stays at its previous position
            // and Traveled counts only completed steps.
            b.Pos += b.Dir * step;
            b.Traveled += step;
            if (b.T != null) b.T.position = b.Pos; // the visual shell, not a hit-checker
            UpdateTrail(b);
            // Range is checked after the move, so the pellet is dropped in the frame its total
            // reaches 60 m.
            return b.Traveled < BulletRange;
        }

        /// <summary>
        /// Visual pellets and hits without a collider end here. Otherwise damage comes first,
        /// because its result, whether the target is living, picks the push type and whether blood
        /// is drawn.
        /// </summary>
        void OnBulletHit(Bullet b, RaycastHit hit)
        {
            if (b.Visual) return; // visual bursts hurt nothing
            Vector3 dir = b.Dir;
            Collider col = hit.collider;
            if (col == null) return;
            bool living = DealDamage(col, hit.point, hit.normal, dir, b.DamagePercent, P.ApHurtsPlayer.Value, out PuppetMaster puppet);
            // The push is queued for 0.1 s later with the puppet that DealDamage found, and
            // ProcessPushes applies it.
            if (P.ApKnockback.Value > 0f)
                _pushes.Add(new Push { At = Time.time + PushDelay, Col = col, Puppet = puppet,
                    Point = hit.point, Dir = dir, Living = living });
            if (living) SpawnBlood(col, hit, dir);
        }

        // Returns true if the target is alive and should feel the push.
        // Player: another player's hit goes over the network; our own rig takes a share of its max
        // health through its damage receiver.
        // NPC: a real attack through its muscle chain, then its health directly if that didn't take.
        // Props: breakables take damage scaled to their max health, nothing else is hurt.
        bool DealDamage(Collider col, Vector3 point, Vector3 normal, Vector3 dir, float damagePercent,
            bool hurtPlayer, out PuppetMaster puppet)
        {
            puppet = null;
            try
            {
                // damagePercent is a share of the target's maximum: 25 becomes 0.25, which is 25
                // damage on a rig whose max_Health is 100.
                float frac = damagePercent / 100f;

                // a player's rig
                PlayerDamageReceiver receiver = col.GetComponentInParent<PlayerDamageReceiver>();
                if (receiver != null)
                {
                    // another player: the damage is sent to them
                    RigManager who = receiver.GetComponentInParent<RigManager>();
                    // Another rig counts as living even when NetDamage is off and nothing is sent,
                    // so it still gets the living push.
                    if (who != null && who != _rig)
                    {
                        if (P.NetDamage.Value) NetSendDamage(who, point, normal, dir, frac);
                        return true;
                    }
                    // Our own rig takes damage only when hurtPlayer is set. Otherwise it counts as
                    // not living, so it gets the single-body push and no blood.
                    if (!hurtPlayer) return false;
                    // A missing health component, or a maximum of zero or less, falls back to 100.
                    float max = receiver.health != null ? receiver.health.max_Health : 100f;
                    if (max <= 0f) max = 100f;
                    receiver.ReceiveAttack(MakeAttack(col, point, normal, dir, frac * max, HitType));
                    return true;
                }

                MuscleCollisionBroadcaster muscle = col.GetComponentInParent<MuscleCollisionBroadcaster>();
                // The puppet comes from the muscle broadcaster when there is one, otherwise from
                // the collider's parents. The AI brain is also looked up from the puppet, so a hit
                // outside the brain's hierarchy can still find it.
                puppet = muscle != null ? muscle.puppetMaster : col.GetComponentInParent<PuppetMaster>();
                AIBrain ai = col.GetComponentInParent<AIBrain>();
                if (ai == null && puppet != null) ai = puppet.GetComponentInParent<AIBrain>();
                // Only a hit with no muscle, puppet or brain is treated as a prop, and a prop
                // always returns false, even if it breaks.
                if (muscle == null && puppet == null && ai == null)
                {
                    // a prop: breakables take damage scaled to their max health
                    ObjectDestructible prop = col.GetComponentInParent<ObjectDestructible>();
                    if (prop != null) prop.ReceiveAttack(MakeAttack(col, point, normal, dir, frac * prop.maxHealth, HitType));
                    return false;
                }

                // already dead: only the push applies
                if (ai != null && ai.isDead) return true;

                // the amount is a share of the NPC's max HP; the attack goes through its muscle chain when
                // it has one, and if that left the health untouched it is taken off directly
                float hp = ai != null && ai.behaviour != null && ai.behaviour.health != null
                    ? ai.behaviour.health.maxHitPoints : 1f;
                // For example, maxHitPoints 200 with frac 0.25 gives 50. With no health data, hp
                // is 1, so the amount equals frac.
                if (hp <= 0f) hp = 1f;
                float amount = frac * hp;
                SubBehaviourHealth health = ai != null && ai.behaviour != null ? ai.behaviour.health : null;
                // The health before the attack is kept so the code can tell whether the muscle
                // attack actually lowered it.
                float before = health != null ? health.cur_hp : 0f;
                bool managed = false;
                if (muscle != null)
                {
                    try
                    {
                        muscle.ReceiveAttack(MakeAttack(col, point, normal, dir, amount, HitType));
                        managed = true;
                    }
                    catch (System.Exception e) { LoggerInstance.Warning("In-game attack failed, applying damage directly: " + e.Message); }
                }
                // Damage is taken off directly when there was no muscle, when its attack threw, or
                // when cur_hp did not fall by more than 0.0001. For example, with before 100,
                // amount 30 and cur_hp unchanged, cur_hp becomes 70. Kill runs once the result is
                // zero or below. With no health component at all, a puppet is killed only by a
                // shot of 100 percent or more.
                if (health != null && (!managed || health.cur_hp >= before - 0.0001f))
                {
                    if (amount > 0f)
                    {
                        health.cur_hp = before - amount;
                        if (health.cur_hp <= 0f) health.Kill();
                    }
                }
                else if (health == null && puppet != null && frac >= 1f) puppet.Kill();
                return true;
            }
            catch (System.Exception e) { LoggerInstance.Warning("Couldn't damage the target: " + e.Message); }
            // After an exception, the target counts as living only if a puppet had already been
            // found.
            return puppet != null;
        }

        /// <summary>
        /// Builds the Attack used by every ReceiveAttack call here. Its origin is the hit point,
        /// not the place the shot came from.
        /// </summary>
        static Attack MakeAttack(Collider col, Vector3 point, Vector3 normal, Vector3 dir, float damage, AttackType type)
        {
            return new Attack
            {
                damage = damage, normal = normal, origin = point, direction = dir, collider = col,
                attackType = type,
            };
        }

        // apply the knockbacks whose delay has passed
        void ProcessPushes()
        {
            // Runs backwards so that removal during the loop skips nothing. Each push is removed
            // before it is applied, so one that throws is logged once and dropped, not retried.
            for (int i = _pushes.Count - 1; i >= 0; i--)
            {
                Push p = _pushes[i];
                if (Time.time < p.At) continue;
                _pushes.RemoveAt(i);
                try { ApplyPush(p); }
                catch (System.Exception e) { LoggerInstance.Warning("Knockback failed: " + e.Message); }
            }
        }

        void ApplyPush(Push push)
        {
            float force = P.ApKnockback.Value;
            if (force <= 0f) return;
            // Any other target gets an impulse scaled by its body's mass, capped at 5. Knockback 2
            // on a 20 kg body is an impulse of 10, a change of 0.5 m/s, while a 1 kg prop changes
            // by 2 m/s. Without an attached rigidbody, nothing moves.
            Rigidbody body = push.Col != null ? push.Col.attachedRigidbody : null;
            // On a living target, each rigidbody under the puppet gets the same velocity change,
            // and the struck body gets an extra half of it at the hit point. With knockback 4, all
            // parts change by 4 m/s and the struck limb by a further 2 m/s at the point.
            if (push.Living)
            {
                // shove the whole puppet so the body can't just pivot around the hit
                if (push.Puppet != null)
                    foreach (Rigidbody r in push.Puppet.GetComponentsInChildren<Rigidbody>(true))
                        if (r != null) r.AddForce(push.Dir * force, ForceMode.VelocityChange);
                if (body != null)
                    body.AddForceAtPosition(push.Dir * (force * 0.5f), push.Point, ForceMode.VelocityChange);
            }
            else if (body != null)
                body.AddForceAtPosition(push.Dir * (force * Mathf.Min(body.mass, 5f)), push.Point, ForceMode.Impulse);
        }

        // blood after a hit: the surface's own impact effect, once per whole point of the blood setting
        // (the fraction is rolled at random, 0 = off), then a decal on the hit surface
        void SpawnBlood(Collider col, RaycastHit hit, Vector3 dir)
        {
            // A setting of 2.3 gives two effects plus a 30 percent chance of a third. A setting of
            // 0.01 or less shows nothing.
            float amount = P.ApBlood.Value;
            if (amount <= 0.01f) return;
            int hits = Mathf.FloorToInt(amount);
            if (Random.value < amount - hits) hits++;
            if (hits <= 0) return;
            try
            {
                // Both the effect and the stain need an ImpactProperties on the collider or a
                // parent; without one nothing is shown. Each ReceiveAttack here carries a damage
                // of 1.
                ImpactProperties impact = col.GetComponentInParent<ImpactProperties>();
                if (impact == null) return;
                for (int i = 0; i < hits; i++)
                    impact.ReceiveAttack(MakeAttack(col, hit.point, hit.normal, dir, 1f, HitType));
                StainTarget(impact, col, hit);
            }
            catch (System.Exception e) { LoggerInstance.Warning("Couldn't play the blood effect: " + e.Message); }
        }

        // spawn the surface's bullet decal at the hit, tinted to the surface and parented to the hit collider
        void StainTarget(ImpactProperties impact, Collider col, RaycastHit hit)
        {
            // A stain needs both surface data and a bullet decal crate; if either is missing,
            // nothing is spawned.
            SurfaceData data = impact.surfaceData;
            if (data == null) return;
            SpawnableCrateReference decal = data.bulletDecalSpawnable.crateRef;
            if (decal == null) return;
            SurfaceData.MaterialLevel level = impact.GetMaterialFromAttack(HitType);
            Color tint = data.ParicleColorTint;
            // A zero normal falls back to world up. The decal spawns 5 cm off the surface and
            // faces into it.
            Vector3 normal = hit.normal.sqrMagnitude > 0.0001f ? hit.normal.normalized : Vector3.up;
            BoneLibSpawn.Spawn(decal, hit.point + normal * 0.05f, Quaternion.LookRotation(-normal),
                go =>
                {
                    // The collider is captured from the hit, so the callback checks it again
                    // before using it. Parenting with worldPositionStays keeps the decal where it
                    // landed while it follows the hit body.
                    try
                    {
                        if (go == null || col == null) return;
                        DecalProjector projector = go.GetComponentInChildren<DecalProjector>();
                        if (projector == null) return;
                        projector.SetVariablesAndCreate(level, col, tint);
                        go.transform.SetParent(col.transform, true);
                    }
                    catch (System.Exception e)
                    {
                        LoggerInstance.Warning("Couldn't place the blood stain: " + e.Message);
                    }
                });
        }

        // true for the AP gun: by its crate barcode, else by its object names
        static bool IsApGun(GameObject held)
        {
            // The barcode test is a case-insensitive substring match, so any crate ID containing
            // APGun qualifies. The name fallback joins the root's name and the held object's name
            // before Norm, so a match can span both.
            if (held == null) return false;
            string barcodeId = "";
            Poolee poolee = held.GetComponentInParent<Poolee>();
            if (poolee != null && poolee.SpawnableCrate != null && poolee.SpawnableCrate.Barcode != null)
                barcodeId = poolee.SpawnableCrate.Barcode.ID ?? "";
            if (barcodeId.IndexOf("APGun", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return Norm(held.transform.root.name + held.name).Contains("apgun");
        }

        GunState GetGun(GameObject held)
        {
            // The pooled object's transform is the gun's root when there is one, otherwise the
            // hierarchy root. The cache below only hits when the same root arrives each time.
            Poolee poolee = held.GetComponentInParent<Poolee>();
            Transform root = poolee != null ? poolee.transform : held.transform.root;
            return GetGunForRoot(root);
        }

        GunState GetGunForRoot(Transform root)
        {
            int id = root.GetInstanceID();
            GunState cached;
            // A cached state is reused only while its Root still exists. Once the root is
            // destroyed, a new GunState is built and replaces the entry under the same id.
            if (_guns.TryGetValue(id, out cached) && cached.Root != null) return cached;
            // S4 by the crate barcode, else by the root's name
            Poolee poolee = root.GetComponentInParent<Poolee>();
            string barcodeId = poolee != null && poolee.SpawnableCrate != null && poolee.SpawnableCrate.Barcode != null
                ? poolee.SpawnableCrate.Barcode.ID ?? "" : "";
            // The S4 test is as loose as the AP test: any barcode ID containing S4 in any case, or
            // "s4" in the normalised root name.
            bool s4 = barcodeId.IndexOf("S4", System.StringComparison.OrdinalIgnoreCase) >= 0
                || Norm(root.name).Contains("s4");
            GunState gun = CreateGun(root, s4);
            _guns[id] = gun;
            return gun;
        }

        // first transform under parent whose normalised name matches, searched depth-first
        static Transform FindNorm(Transform parent, System.Func<string, bool> match)
        {
            if (parent == null) return null;
            // Each child is tested before its own children and before its later siblings, so the
            // result is the first match in a pre-order walk.
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform c = parent.GetChild(i);
                if (match(Norm(c.name))) return c;
                Transform found = FindNorm(c, match);
                if (found != null) return found;
            }
            return null;
        }

        GunState CreateGun(Transform root, bool s4)
        {
            GunState gun = new GunState { Root = root, IsS4 = s4 };
            // Origin, hook and rope are searched under the first node whose normalised name starts
            // with "odm" and ends with "function", or under the whole gun when no such node
            // exists.
            Transform func = FindNorm(root, n => n.StartsWith("odm", System.StringComparison.Ordinal) && n.EndsWith("function", System.StringComparison.Ordinal)) ?? root;
            gun.Origin = FindNorm(func, n => n.Contains("origin") && !n.Contains("line") && !n.Contains("rope"));
            gun.Hook = FindNorm(func, n => n.Contains("hook") && !n.Contains("line") && !n.Contains("rope"));
            // If nothing is named line or rope, the first "cylinder" node is used.
            gun.Rope = FindNorm(func, n => n.Contains("line") || n.Contains("rope"))
                ?? FindNorm(func, n => n.Contains("cylinder"));
            gun.Rb = root.GetComponentInChildren<Rigidbody>(true);
            // the mountable barrel first: "APGunBarrel" exactly, never its "...ReloadingZone"/"Zone" kin
            gun.Barrel = FindNorm(root, n => n == "apgunbarrel")
                ?? FindNorm(root, n => n.Contains("barrel") && !n.Contains("zone") && !n.Contains("reload") && !n.Contains("muzzle"));
            // The pellet shell is found only by an exact normalised name of "bullet".
            gun.BulletRoot = FindNorm(root, n => n == "bullet");
            gun.BarrelZone = FindNorm(root, n => n.Contains("barrelzone"))
                ?? FindNorm(root, n => n.Contains("reloadingzone") || n.Contains("reloadzone"));
            // Side is taken from the last character of the normalised zone name, but only when
            // that character is 'l' or 'r'. Otherwise it stays 0, which the log shows as "any".
            if (gun.BarrelZone != null)
            {
                string n = Norm(gun.BarrelZone.name);
                char last = n.Length > 0 ? n[n.Length - 1] : '\0';
                if (last == 'l' || last == 'r') gun.Side = last;
            }
            // Searches run in order: an exact muzzle name, then fire-zone names, then shoot-zone
            // names. The first search with any match wins.
            gun.FireZone = FindNorm(root, n => n == "barrelmuzzle" || n == "muzzle")
                ?? FindNorm(root, n => n.Contains("bulletfire") || n.Contains("firezone"))
                ?? FindNorm(root, n => n.Contains("bulletshoot") || n.Contains("shootzone") || n.Contains("bulletzone"));
            // the wire and hook would otherwise shove the player around
            NoCollision(gun.Hook);
            NoCollision(gun.Rope);
            // Hook and rope start hidden.
            if (gun.Hook != null) gun.Hook.gameObject.SetActive(false);
            if (gun.Rope != null) gun.Rope.gameObject.SetActive(false);
            // For example, an S4MagSize of 7.6 gives 8 rounds, and a negative size gives 0.
            if (s4)
            {
                // the S4 starts with a full magazine
                gun.Ammo = Mathf.Max(0, Mathf.RoundToInt(P.S4MagSize.Value));
            }
            else
            {
                SetBarrel(gun, false); // an AP gun always starts barrel-less until a reload zone mounts one
            }
            // Each part is logged by name or as MISSING.
            LoggerInstance.Msg($"AP gun \"{root.name}\": origin={(gun.Origin != null ? gun.Origin.name : "MISSING")}, "
                + $"hook={(gun.Hook != null ? gun.Hook.name : "MISSING")}, rope={(gun.Rope != null ? gun.Rope.name : "MISSING")}, "
                + $"barrel={(gun.Barrel != null ? gun.Barrel.name : "MISSING")}, barrelZone={(gun.BarrelZone != null ? gun.BarrelZone.name : "MISSING")}, "
                + $"fireZone={(gun.FireZone != null ? gun.FireZone.name : "MISSING")}, bullet={(gun.BulletRoot != null ? gun.BulletRoot.name : "MISSING")}, "
                + $"S4={s4}, side={(gun.Side == 0 ? "any" : gun.Side.ToString())}");
            return gun;
        }

        // shows or hides the barrel and the muzzle; mounting or removing it clears the fired flag
        static void SetBarrel(GunState gun, bool mounted)
        {
            // Fired is cleared on both mount and removal, so a newly mounted barrel can fire once.
            // The muzzle is shown and hidden together with the barrel.
            gun.HasBarrel = mounted;
            gun.Fired = false;
            if (gun.Barrel != null) gun.Barrel.gameObject.SetActive(mounted);
            if (gun.FireZone != null) gun.FireZone.gameObject.SetActive(mounted);
        }

        // called every frame for the held gun: B drops the barrel, the trigger shoots or reels
        void HandleGunTrigger(Wire ap, BaseController controller)
        {
            // B is handled before the trigger in the same frame.
            if (controller.GetBButtonDown()) EjectBarrel(ap);
            bool pressed = controller.GetPrimaryInteractionButton();
            if (controller.GetPrimaryInteractionButtonDown())
            {
                ap.TriggerStart = Time.time;
                ap.TriggerArmed = true;
                Dbg(ap.Gun.IsS4
                    ? "AP S4 trigger pressed: " + ap.Gun.Ammo + " rounds left"
                    : "AP trigger pressed: barrel mounted=" + ap.Gun.HasBarrel + ", already fired=" + ap.Gun.Fired);
            }

            // the trigger does double duty: a quick tap is the one-shot AP pellet, while holding it
            // past the tap window still reels the rope like before
            float tap = P.ApTapSeconds.Value;
            // With a tap window of 0.2 s, releasing at 0.15 s fires a pellet. Holding until 0.2 s
            // disarms the tap and calls Fire for the rope instead, and a later release calls
            // Release. A hold starts the rope only when it is not already Active.
            if (pressed)
            {
                if (ap.TriggerArmed && !ap.Active && Time.time - ap.TriggerStart >= tap)
                {
                    ap.TriggerArmed = false;
                    if (Fire(ap, controller)) PlayShoot();
                }
            }
            else
            {
                // An active rope always takes the release, even if the press was short.
                if (ap.Active) Release(ap);
                else if (ap.TriggerArmed && Time.time - ap.TriggerStart < tap) FireBullet(ap, controller);
                ap.TriggerArmed = false;
            }
        }

        // B: the barrel drops off the muzzle as a loose prop
        void EjectBarrel(Wire ap)
        {
            GunState gun = ap.Gun;
            // Nothing happens unless a barrel is mounted and exists.
            if (gun == null || !gun.HasBarrel || gun.Barrel == null) return;
            // Read before SetBarrel, which clears Fired.
            bool spent = gun.Fired; // only a spent barrel plays the release sound
            if (gun.Flash != null) gun.Flash.SetActive(false);
            Transform barrel = gun.Barrel;
            // The loose barrel is a new holder at the barrel's pose with unit scale. It holds a
            // clone that keeps the barrel's world scale and has its rigidbodies stripped, and
            // AddDebrisColliders and FinishDebris then set it up.
            GameObject go = new GameObject("ODMGear_APBarrel");
            go.transform.SetPositionAndRotation(barrel.position, barrel.rotation);
            go.transform.localScale = Vector3.one;
            Debris d = new Debris { Go = go };
            GameObject clone = Object.Instantiate(barrel.gameObject, barrel.position, barrel.rotation);
            clone.transform.SetParent(go.transform, true);
            clone.transform.localScale = barrel.lossyScale;
            clone.SetActive(true);
            foreach (Rigidbody r in clone.GetComponentsInChildren<Rigidbody>(true))
                if (r != null) Object.Destroy(r);
            AddDebrisColliders(clone.transform, d);
            FinishDebris(gun.Root, gun.Rb, d, barrel.position, 0.2f);
            // The mounted barrel is hidden only after the clone exists, so just the loose copy
            // stays visible.
            SetBarrel(gun, false);
            if (spent) PlayOneShotSfx(_barrelRelease);
        }

        // collects the barrel and S4 reload zones anywhere under parent
        void CollectReloadZones(Transform parent)
        {
            // Recurses into every child, including matched ones. "barrelreloadzone" is tested
            // first, so a name that also contains reload, zone and s4 is only a barrel zone.
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform c = parent.GetChild(i);
                string n = Norm(c.name);
                if (n.Contains("barrelreloadzone")) AddReloadZone(_reloadZones, c, n);
                else if (n.Contains("reload") && n.Contains("zone") && n.Contains("s4")) AddReloadZone(_s4Zones, c, n);
                CollectReloadZones(c);
            }
        }
    }
}
