/*
 * Runs the mod's per-frame lifecycle and its cheap glowing effects. OnInitializeMelon registers
 * every preference, builds the BoneMenu page if BoneLib is loaded, and loads the sounds. OnUpdate
 * first advances networking, queued pushes, flashes, thunder spears, blasts, bullets and debris,
 * and only then looks for the rig and handles hands, reloads, gas and flip input. OnLateUpdate
 * moves the camera root during flips and redraws crosshairs and wires; OnFixedUpdate applies the
 * rope, gas and steering forces. Scene loads and avatar swaps clear the rig, part and effect
 * references, so the next updates look everything up again.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AOTPack;

public partial class Main : MelonMod
{
    /// <summary>
    /// Sets one body's velocity so it moves as a point on a rigid body that turns at omega about
    /// pivot while the pivot moves at pivotVelocity. VelocityChange ignores mass, so adding the
    /// difference makes the velocity exactly the target. Example: omega (0,1,0) rad/s and the
    /// centre of mass 1 m along +x from the pivot gives a cross product of (0,0,-1), so with a
    /// still pivot the body is set to 1 m/s along -z.
    /// </summary>
    private static void SpinOne(Rigidbody rb, Vector3 pivot, Vector3 pivotVelocity, Vector3 omega)
    {
        // Kinematic bodies ignore forces, so they are skipped and not fought every step.
        if (rb == null || rb.isKinematic) return;
        Vector3 target = pivotVelocity + Vector3.Cross(omega, rb.worldCenterOfMass - pivot);
        rb.AddForce(target - rb.velocity, ForceMode.VelocityChange);
        rb.AddTorque(omega - rb.angularVelocity, ForceMode.VelocityChange);
    }

    /// <summary>
    /// Moves the controller rig's root so the camera head lines up with the physics head.
    /// OnLateUpdate calls this while a flip is active, so the view follows the spinning body.
    /// </summary>
    private void FollowPhysicsHead()
    {
        // Skipped while time is stopped, so the camera is not moved while paused.
        if (Time.timeScale <= 0f) return;
        var open = _rig.controllerRig.TryCast<OpenControllerRig>();
        Transform physicsHead = _rig.physicsRig.m_head;
        if (open == null || physicsHead == null) return;
        Transform cameraHead = open.m_head.transform;
        Transform root = open.transform;
        // The root's local pose is reset first so this frame's correction is worked out from a
        // neutral root and does not pile onto last frame's.
        root.localPosition = Vector3.zero;
        root.localRotation = Quaternion.identity;
        // The rotation difference between the physics head and the camera head is given to the
        // root as its world rotation, which turns the camera head along with it.
        root.rotation = physicsHead.rotation * Quaternion.Inverse(cameraHead.rotation);
        // Reads the camera head's position after the rotation above, so the shift brings the
        // already turned head onto the physics head. Swapping the two steps would leave a position
        // error.
        root.position += physicsHead.position - cameraHead.position;
    }

    /// <summary>
    /// Same alignment as FollowPhysicsHead, but it only copies the heading and keeps the root
    /// upright. Unlike that method, it does not check for a stopped time scale.
    /// </summary>
    private void StandViewUp()
    {
        var open = _rig.controllerRig.TryCast<OpenControllerRig>();
        Transform physicsHead = _rig.physicsRig.m_head;
        if (open == null || physicsHead == null) return;

        Transform cameraHead = open.m_head.transform;
        Transform root = open.transform;
        root.localPosition = Vector3.zero;
        root.localRotation = Quaternion.identity;

        // Keep the locomotion rig level.
        root.rotation = Quaternion.identity;
        // The camera head's yaw is read while the root is level, so the difference is only the
        // head's turn. Example: physics head yaw 100°, camera head yaw 30° gives a root yaw of
        // 70°.
        float headYaw = physicsHead.eulerAngles.y - cameraHead.eulerAngles.y;
        root.rotation = Quaternion.Euler(0f, headYaw, 0f);
        root.position += physicsHead.position - cameraHead.position;
    }

    /// <summary>
    /// A copy of the gears' own material, self-lit with a plain orange glow.
    /// </summary>
    private Material GetFxMaterial(Transform from)
    {
        // Built once and then reused for every flash and trail, including those of other guns, so
        // it keeps the look of the first gun it was made from.
        if (_fxMat != null) return _fxMat;

        Material src = null;
        // Takes the first renderer with a material, including inactive children.
        foreach (Renderer r in from.GetComponentsInChildren<Renderer>(true))
            if (r != null && r.sharedMaterial != null) { src = r.sharedMaterial; break; }
        // No material found: the result stays uncached and callers skip the effect, so a later
        // call can try again.
        if (src == null) return null;

        Color glow = new(1f, 0.72f, 0.28f, 1f);   // plain orange emission
        _fxMat = new Material(src) { name = "ODMGear_Fx" };
        // With no texture, the flat glow colour is not darkened by the gear's texture.
        _fxMat.mainTexture = null;
        // Both the _BaseColor and the _Color names are set so the colour takes effect whichever of
        // them the copied shader reads.
        _fxMat.SetColor("_BaseColor", glow);
        _fxMat.SetColor("_Color", glow);
        _fxMat.EnableKeyword("_EMISSION");
        // Emission at three times the glow colour goes past 1, so the shape looks brighter than
        // its surroundings.
        _fxMat.SetColor("_EmissionColor", glow * 3f);
        _fxMat.SetFloat("_Smoothness", 0f);
        _fxMat.SetFloat("_Metallic", 0f);
        return _fxMat;
    }

    /// <summary>
    /// Builds a bare mesh object with the given shared mesh and material. Shadows are off both
    /// ways, so effects neither cast nor receive them.
    /// </summary>
    private GameObject MakeFxShape(string name, Transform parent, Material mat, Mesh mesh)
    {
        var go = new GameObject(name);
        // worldPositionStays false keeps the new object's zero local pose, so it sits at the
        // parent's origin and inherits its scale.
        if (parent != null) go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go;
    }

    /// <summary>Unit sphere, borrowed once from a throwaway Unity primitive.</summary>
    private Mesh GetSphereMesh()
    {
        // Cached after the first call, so only one temporary primitive is ever made.
        if (_sphereMesh != null) return _sphereMesh;
        var tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        _sphereMesh = tmp.GetComponent<MeshFilter>().sharedMesh;
        // The primitive's sphere mesh is a built-in shared asset, so it stays usable after the
        // temporary object is destroyed right away.
        Object.DestroyImmediate(tmp);
        return _sphereMesh;
    }

    /// <summary>
    /// A small glowing shape at the muzzle for a shot, long along the bore (z). Its scale is
    /// divided by the muzzle's scale so the effect size is the same whatever the gun's scale is.
    /// </summary>
    private void FlashMuzzle(GunState gun)
    {
        // Nothing happens while effects are turned off or when the gun has no fire zone to place
        // the flash at.
        if (!P.ApFx.Value || gun.FireZone == null) return;
        // Each gun gets one flash object, made on first use, parented to its fire zone so it moves
        // with the gun, and kept hidden between shots.
        if (gun.Flash == null)
        {
            Mesh m = GetCrossMesh();
            Material fx = GetFxMaterial(gun.Root);
            // The flash is not made when the mesh or the material is missing, so the next shot
            // tries again.
            if (m == null || fx == null) return;       // no mesh or material yet: no flash
            gun.Flash = MakeFxShape("ODMGear_MuzzleFlash", gun.FireZone, fx, m);
            gun.Flash.SetActive(false);
        }
        // Target size in world units. FlashBase is multiplied by the ApFlashSize preference.
        float width = FlashBase * P.ApFlashSize.Value;
        Vector3 fireScale = gun.FireZone.lossyScale;
        // An axis scale near zero is treated as 1 to avoid dividing by zero. The sign is kept, so
        // a mirrored fire zone is undone as well. Example: a lossy scale of 0.5 and a width of
        // 0.03 give a local x of 0.06, which is 0.03 in the world.
        float sx = Mathf.Abs(fireScale.x) < 0.0001f ? 1f : fireScale.x;
        float sy = Mathf.Abs(fireScale.y) < 0.0001f ? 1f : fireScale.y;
        float sz = Mathf.Abs(fireScale.z) < 0.0001f ? 1f : fireScale.z;
        // The flash is 2.2 widths long along the bore and one width across.
        gun.Flash.transform.localScale = new Vector3(width / sx, width / sy, width * 2.2f / sz);
        // Shifted forward by half its length (1.1 widths), so it sits in front of the muzzle and
        // does not stick back into the gun.
        gun.Flash.transform.localPosition = new Vector3(0f, 0f, width * 1.1f / sz);
        gun.Flash.SetActive(true);
        // Each shot adds an entry with its own end time, and UpdateFx hides the flash when an
        // entry runs out.
        _flashes.Add((gun.Flash, Time.time + FlashSeconds));
    }

    /// <summary>Turn off muzzle flashes whose lifetime ran out.</summary>
    private void UpdateFx()
    {
        // Walks backwards so RemoveAt does not skip the entry that moves into the freed index.
        for (int i = _flashes.Count - 1; i >= 0; i--)
        {
            (GameObject go, float until) = _flashes[i];
            // A destroyed flash reads as null under Unity's equality and is dropped without being
            // touched.
            if (go == null || Time.time >= until)
            {
                if (go != null) go.SetActive(false);
                _flashes.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Create one bullet's trail: plain bright beam (same mesh and material as the muzzle flash),
    /// stretched each frame from where it left to where it is (see
    /// <see cref="UpdateTrail"/>). Not parented: its scale is in world units, parenting it to the
    /// moving bullet would scale it too.
    /// </summary>
    private Transform MakeTrail(GunState gun)
    {
        // Returns null when effects are off or the mesh or material is missing. UpdateTrail then
        // does nothing for that bullet.
        if (!P.ApFx.Value) return null;
        Mesh m = GetCrossMesh();
        Material fx = GetFxMaterial(gun.Root);
        if (m == null || fx == null) return null;
        // A null parent leaves the trail at the scene root, and UpdateTrail sets its pose in world
        // space.
        return MakeFxShape("ODMGear_Trail", null, fx, m).transform;
    }

    /// <summary>The beam spans the start-to-now stretch, long axis along the travel direction.</summary>
    private static void UpdateTrail(Bullet b)
    {
        if (b.Trail == null) return;
        // Length is the distance travelled plus PushDelay, capped at TrailLength and never below 5
        // cm, so a new bullet still shows a short streak.
        float len = Mathf.Max(0.05f, Mathf.Min(b.Traveled + PushDelay, TrailLength));
        // The trail's centre is half its length behind the bullet, and LookRotation points its z
        // axis along the flight. The beam therefore ends at the bullet and reaches back toward
        // where it left.
        b.Trail.SetPositionAndRotation(b.Pos - b.Dir * (len * 0.5f), Quaternion.LookRotation(b.Dir));
        b.Trail.localScale = new Vector3(TrailThickness, TrailThickness, len);
    }


    public override void OnInitializeMelon()
    {
        // Instance is set before anything else so other code can reach this mod through it.
        Instance = this;
        var cat = MelonPreferences.CreateCategory("ODMGear");
        // Local helper that creates an entry in the ODMGear category with its default and
        // description and no display name, which keeps the long list below to one line per
        // setting.
        MelonPreferences_Entry<T> u<T>(string identifier, T value, string description) => cat.CreateEntry(identifier, value, null, description);
        P = new Prefs
        {
            MaxRange = u("MaxRange", 60f, "How far a hook can reach (meters). Also in BoneMenu."),
            HookFlightSpeed = u("HookFlightSpeed", 40f, "How fast the hook flies to the target (m/s). Also in BoneMenu."),
            ReelAccel = u("ReelAcceleration", 25f, "How hard the wire pulls you once locked on."),
            ReelSpeed = u("ReelSpeed", 16f, "How fast the wire reels you in (m/s). Also in BoneMenu."),
            StopDistance = u("StopDistance", 2.0f, "Stop pulling you when this close to the anchor (meters)."),
            GasAccel = u("GasAcceleration", 30f, "Push from the A button gas boost."),
            GasUsesHead = u("GasFollowsHead", true, "true: boost goes where you look. false: where the right hand points."),
            AimPitch = u("AimPitchDegrees", 0f, "Aim offset: up (+) or down (-). Also in BoneMenu."),
            AimYaw = u("AimYawDegrees", 0f, "Aim offset: right (+) or left (-). Also in BoneMenu."),
            SteerAccel = u("SteerAcceleration", 14f, "Thumbstick steering strength while swinging or boosting. Also in BoneMenu."),
            SfxLoudness = u("SfxLoudness", 2.0f, "Loudness of the sounds (0 to 4; 0 mutes). Also in BoneMenu."),
            UseGameMixer = u("UseGameMixer", true, "Send the sounds through the game's own SFX volume channel. Set to false if you hear nothing."),
            DebrisLifetime = u("DebrisLifetime", 8f, "How long ejected blades lie around before they vanish."),
            UpwardLiftAccel = u("LineGasUpwardLift", 10.0f, "Extra upward acceleration while gas is held with an active ODM line (m/s^2)."),
            MaxUpwardSpeed = u("LineGasMaxUpwardSpeed", 8.0f, "Maximum upward speed while line-assisted gas lift is active (m/s)."),
            ApTapSeconds = u("ApGunTapSeconds", 0.2f, "AP guns: a trigger press shorter than this fires the bullet, longer shoots the grapple hook."),
            ApKnockback = u("ApGunKnockback", 6f, "AP guns: how hard a shot pushes the target back (m/s). 0 turns it off. Also in BoneMenu."),
            ApRecoil   = u("ApGunRecoil", 0f, "AP guns: how hard firing pushes your body back (m/s). 0 turns it off. Also in BoneMenu."),
            ApRecoilTwist = u("ApGunRecoilTwist", 6f, "AP guns: how hard firing twists the shooting hand upward (rad/s). 0 turns it off. Also in BoneMenu."),
            ApDebug = u("ApGunDebugLog", true, "AP guns: log every trigger press and shot to the MelonLoader console (for troubleshooting). Set to false once everything works."),
            ApFx = u("ApGunEffects", true, "AP guns: muzzle flash and bullet trail. They are very cheap (one small glowing shape each), but turn this off for the lightest possible Quest / Fusion setup. Also in BoneMenu."),
            ApFlashSize = u("ApGunFlashSize", 1f, "AP guns: size of the muzzle flash (1 = a small spark about 3 cm wide, whatever the gun's scale). Also in BoneMenu."),
            ApGrappleOffset = u("ApGunGrappleOffset", false, "AP guns: apply the grapple yaw/pitch offsets below. Off by default, so the grapple lands exactly where the muzzle points. Also in BoneMenu."),
            ApGrappleYaw = u("ApGunGrappleYaw", 0f, "AP guns: grapple aim offset, right (+) or left (-), in degrees (only used while the grapple offset is on). Also in BoneMenu."),
            ApGrapplePitch = u("ApGunGrapplePitch", 0f, "AP guns: grapple aim offset, up (+) or down (-), in degrees (only used while the grapple offset is on). Also in BoneMenu."),
            S4MagSize = u("ApGunS4MagSize", 15f, "AP Gun (S4): rounds per magazine. Reload by putting the gun in its leg reload zone. Also in BoneMenu."),
            S4Damage = u("ApGunS4Damage", 8f, "AP Gun (S4): damage of one bullet, as a percent of the target's max health (weaker than the single-shot AP gun). Also in BoneMenu."),
            S4Recoil = u("ApGunS4Recoil", 0.4f, "AP Gun (S4): recoil per shot as a fraction of the normal AP gun recoil (1 = the same). Also in BoneMenu."),
            ApCrosshair = u("ApGunCrosshair", true, "AP guns: show an X where the muzzle points while a barrel is loaded. Also in BoneMenu."),
            ApCrosshairSize = u("ApGunCrosshairSize", 1f, "AP guns: size of the crosshair X (1 = normal). Also in BoneMenu."),
            FlipEnabled = u("BodyFlipEnabled", true, "Body flips: while you are in the air holding an ODM sword or gun, the right stick flips your body (up = forward flip, down = backward flip). Also in BoneMenu."),
            FlipOnGround = u("BodyFlipOnGround", false, "Body flips: also allow flipping while standing on the ground. false = only while you are in the air holding an ODM sword or gun. Also in BoneMenu."),
            FlipMaxSpeed = u("BodyFlipMaxSpeed", 360f, "Body flips: spin speed at full stick, in degrees per second (360 = one flip per second). Also in BoneMenu."),
            FlipDeadzone = u("BodyFlipDeadzone", 0.2f, "Body flips: how far you must push the stick before a flip starts (0 to 1). Also in BoneMenu."),
            FlipResponse = u("BodyFlipResponse", 1500f, "Body flips: how quickly the spin speeds up and slows down, in degrees per second squared. Also in BoneMenu."),
            FlipTurnSpeed = u("BodyFlipTurnSpeed", 180f, "Body flips: how fast the right stick turns you left/right while you are flipping, in degrees per second at full stick. Also in BoneMenu."),
            FlipTapWindow = u("SwordFlipTapWindow", 0.25f, "ODM swords: double-tap Y / B within this many seconds to flip the sword in your hand (reverse grip). A single tap still fires spears / ejects the blades, after this short wait. 0 turns the flip off. Also in BoneMenu."),
            FlipAxis = u("SwordFlipAxis", 2f, "ODM swords: which of the sword's own axes it turns around when flipped upside down: 0 = X (side to side), 2 = Z (front to back). 1 (along the blade) would only spin it around, so it is swapped for a better one automatically. Change it if the flip lands sideways. Also in BoneMenu."),
            ThunderRadius = u("ThunderSpearRadius", 6f, "Thunder spears: how far from the impact the explosion kills (meters). Also in BoneMenu."),
            ThunderForce = u("ThunderSpearForce", 12f, "Thunder spears: how hard the explosion throws things away from it (m/s at the centre, fading to the edge). Also in BoneMenu."),
            ThunderPrime = u("ThunderSpearPrimeDelay", 0.35f, "Thunder spears: after you release the thread, how long the spear blinks before it explodes (seconds). 0 = instantly. Also in BoneMenu."),
            ThunderAutoFuse = u("ThunderSpearAutoFuse", 0f, "Thunder spears: explode by themselves this many seconds after landing, without releasing the thread. 0 = never, only when you release it. Also in BoneMenu."),
            ThunderDamage = u("ThunderSpearDamage", 1000f, "Thunder spears: blast damage at the centre, as a percent of the target's max health (1000 = certain death). Also in BoneMenu."),
            ThunderFalloff = u("ThunderSpearFalloff", 0f, "Thunder spears: how much weaker the blast is at the edge of the radius (0 = the same everywhere, 1 = nothing at the edge). Also in BoneMenu."),
            ThunderLift = u("ThunderSpearLift", 0.3f, "Thunder spears: how much the blast throws things upward as well as outward. Also in BoneMenu."),
            ThunderVisualScale = u("ThunderSpearVisualScale", 1f, "Thunder spears: size of the fireball, ring and smoke compared with the blast radius. Also in BoneMenu."),
            ThunderVolume = u("ThunderSpearVolume", 1f, "Thunder spears: loudness of the explosion (on top of the overall sound loudness). Also in BoneMenu."),
            ThunderKillsNpcs = u("ThunderSpearKillsNpcs", true, "Thunder spears: the blast kills NPCs. Also in BoneMenu."),
            ThunderKillsPlayers = u("ThunderSpearKillsPlayers", true, "Thunder spears: the blast kills other players in a Fusion lobby (needs Hurt Other Players on as well). Also in BoneMenu."),
            ThunderBreaksObjects = u("ThunderSpearBreaksObjects", true, "Thunder spears: the blast breaks breakable objects. Also in BoneMenu."),
            ThunderSpread = u("ThunderSpearSpread", 1.5f, "Thunder spears: when several fire together they fan out by this many degrees. Also in BoneMenu."),
            ThunderThroughWalls = u("ThunderSpearThroughWalls", true, "Thunder spears: the blast kills everything inside its radius even behind walls. false = walls shield what is behind them. Also in BoneMenu."),
            ThunderSpeed = u("ThunderSpearSpeed", 45f, "Thunder spears: flight speed (m/s). Also in BoneMenu."),
            ThunderHurtsPlayer = u("ThunderSpearHurtsPlayer", false, "Thunder spears: the explosion can kill and throw you too if you are inside it. Also in BoneMenu."),
            ThunderAimController = u("ThunderSpearAimController", false, "Thunder spears: fly along where your controller points instead of the way the spear is facing. Also in BoneMenu."),
            RopePhysics = u("RopePhysics", true, "Lines: the line is a real rope with a fixed length. It can't stretch past it, it pulls back on whatever it is hooked to (so you can catch something falling), and it goes slack when you are closer than its length. Also in BoneMenu."),
            ApAutoReel   = u("ApGunAutoReel", false, "AP guns: also reel you toward the hook by itself while the trigger is held. Off = the AP guns only pull when you pull your hand in, like a ski machine. Also in BoneMenu."),
            PullRatio    = u("RopePullRatio", 3f, "AP guns: metres of rope you take in for every metre you pull your hand toward your chest. Also in BoneMenu."),
            PullLift     = u("RopePullLift", 4f, "AP guns: extra upward push for each m/s you pull your hand in (m/s^2 per m/s). Also in BoneMenu."),
            PullResistance = u("RopePullResistance", 30f, "AP guns: how heavy the pull feels, as drag on your hand while you pull it in (m/s^2 per m/s). It lets go the moment you stop pulling. Also in BoneMenu."),
            NetSync = u("FusionSync", true, "Fusion lobbies: share your swords, guns, lines and explosions with the other players (they need this mod too). Also in BoneMenu."),
            NetDamage = u("FusionDamage", true, "Fusion lobbies: your AP gun bullets and thunder spears hurt other players, and theirs hurt you. Also in BoneMenu."),
            ApHurtsPlayer = u("ApGunHurtsPlayer", true, "AP guns: the bullet can hurt you too once it has left the barrel. Also in BoneMenu."),
            ApPelletDamage = u("ApGunPelletDamage", 20f, "AP guns: damage of a bullet, as a percent of the target's max health. Also in BoneMenu."),
            ApBlood = u("ApGunBlood", 1f, "AP guns: the game's own blood effect when a pellet hits an enemy. 0 = off, 1 = every pellet, below 1 = chance per pellet, above 1 = repeated. Also in BoneMenu.")
        };

        // BoneLib is looked for among the loaded assemblies before OdmMenu is touched, so the mod
        // still runs without it. The try keeps a menu failure from stopping the sound loading
        // after it.
        if (System.Linq.Enumerable.Any(System.AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "BoneLib"))
        {
            try
            {
                OdmMenu.Build(P);
            }
            catch (System.Exception e)
            {
                LoggerInstance.Warning("Couldn't build BoneMenu page: " + e.Message);
            }
        }
        else
        {
            LoggerInstance.Msg("BoneLib not found, skipping the BoneMenu page.");
        }

        // Each file is loaded into its own sound holder. The thunder click is synthesized, not
        // loaded from a file.
        LoadWav(_shoot, "shoot.wav");
        LoadWav(_gas, "gas.wav");
        LoadWav(_draw, "draw.wav");
        LoadWav(_apShot, "ap_shot.wav");
        LoadWav(_barrelRelease, "barrel_release.wav");
        LoadWav(_s4Shot, "s4_shot.wav");
        LoadWav(_thunderBlast, "thunder_blast.wav");
        LoadWav(_thunderLaunch, "thunder_launch.wav");
        SetSynth(_thunderClick, Synth.Click());
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        // Runs first, while the blade box lists it needs are still filled; they are cleared at the
        // end.
        RestoreBladeBoxSizes();   // grown blades must not survive the scene
        ResetWireForScene(_left);
        ResetWireForScene(_right);
        // Debris collision changes are undone before the debris objects are destroyed.
        foreach (var d in _debris)
        {
            RestoreDebrisCollisions(d);
            if (d.Go != null) Object.Destroy(d.Go);
        }
        // Clearing the rig and zeroing the search timers below make EnsureRig look for the new rig
        // on the next update.
        _rig = null;
        _bodyParts = System.Array.Empty<Rigidbody>();
        _avatarKey = 0;
        ResetFlipState();
        _mixerGroup = null;
        // The gas loop is stopped here, since OnUpdate only updates gas sound while it is held or
        // still marked active.
        if (_gas.Source != null) _gas.Source.Stop();
        _gasActive = false;
        _gasBoostHeld = false;
        _gasVol = 1f;
        _nextRigSearch = _nextPartSearch = _nextMixerSearch = 0f;
        _swords.Clear();
        _guns.Clear();
        _remoteWires.Clear();
        _pushes.Clear();
        _flashes.Clear();
        // Thunder spears and blasts are destroyed through their own helpers before their lists are
        // emptied.
        foreach (var th in _thunders) DestroyThunder(th);
        _thunders.Clear();
        foreach (var bl in _blasts) DestroyBlast(bl);
        _blasts.Clear();
        // Bullets own both a body object and a separate unparented trail, so both are destroyed.
        foreach (var b in _bullets)
        {
            if (b.Go != null) Object.Destroy(b.Go);
            if (b.Trail != null) Object.Destroy(b.Trail.gameObject);
        }
        _bullets.Clear();
        _reloadZones.Clear();
        _s4Zones.Clear();
        _debris.Clear();
        _bladeBoxes.Clear();
        _bladeBoxColliders.Clear();
    }

    /// <summary>Scene change: put a wire's host-side anchors back to factory (dead references from the old map) and wipe its crosshair / blade bookkeeping.</summary>
    private void ResetWireForScene(Wire w)
    {
        // Releases the line before anything else is cleared.
        Release(w);
        ClearSegments(w);          // GameObject reference will die with the scene
        w.AvOrigin = w.AvHook = w.AvRope = w.Template = null;
        w.CableSource = null;
        ClearHeld(w);              // held state belongs to the previous scene
        if (w.Crosshair != null) Object.Destroy(w.Crosshair);
        w.Crosshair = null;
        w.BladeBoxNextCheck = 0f;  // template metrics die with the old avatar
        w.TplLen = 0f;
        w.TplZMin = 0f;
    }

    /// <summary>
    /// Networking and the world effects run before the rig check, so bullets, blasts and debris
    /// keep moving even while no local rig is found.
    /// </summary>
    public override void OnUpdate()
    {
        RefreshFusionNetworkState();
        NetRegister();
        NetUpdate();
        if (_pushes.Count > 0) ProcessPushes();
        if (_flashes.Count > 0) UpdateFx();
        if (_thunders.Count > 0) UpdateThunders();
        if (_blasts.Count > 0) UpdateBlasts();
        if (_bullets.Count > 0) UpdateBullets();
        if (_debris.Count > 0) UpdateDebris();
        // With no usable rig the gas boost counts as released and a playing gas sound gets its
        // stop update, and then the frame ends.
        if (!EnsureRig() || _rig.physicsRig == null || _rig.controllerRig == null) { _gasBoostHeld = false; if (_gasActive) UpdateGasSound(false); return; }
        // May clear and re-find the avatar's parts before the checks below use them.
        RefreshAvatarParts();
        if (_bodyParts.Length == 0) CacheBodyParts();
        // FindParts is throttled by _nextPartSearch and only runs while a line part is missing or
        // fewer than two blade boxes are known.
        if (Time.time >= _nextPartSearch && (PartsMissing() || _bladeBoxes.Count < 2))
            FindParts();
        BaseController lc = _rig.controllerRig.leftController;
        BaseController rc = _rig.controllerRig.rightController;
        // Hands are handled before the pull gesture, reloads and spear loading, which then see
        // this frame's grip state.
        HandleHand(_left, lc, _rig.physicsRig.leftHand);
        HandleHand(_right, rc, _rig.physicsRig.rightHand);
        UpdatePullGesture(_left);
        UpdatePullGesture(_right);
        TryReload(_left);
        TryReload(_right);
        // Called in both orders, so either hand can be the one that loads from the other.
        TryLoadSpears(_left, _right);
        TryLoadSpears(_right, _left);
        UpdateSwordBookkeeping();
        UpdateBladeBoxes();
        // The boost only counts while gear is in use and the right controller's A button is down.
        _gasBoostHeld = GearInUse && rc != null && rc.GetAButton();
        // Still called for one more update after release while gas is active, so the sound can be
        // stopped.
        if (_gasBoostHeld || _gasActive) UpdateGasSound(_gasBoostHeld);
        UpdateFlipInput(rc);
    }

    public override void OnLateUpdate()
    {
        // Runs after the rig's own updates, so what is placed here matches this frame's bones.
        if (_rig == null) return;
        if (_flipActive) FollowPhysicsHead();       // lands after the rig's own updates this frame: camera follows the physics head
        UpdateRemoteWires();
        UpdateCrosshair(_left);                    // places the aim X after the rig's own updates this frame
        UpdateCrosshair(_right);
        if (_left.Active) UpdateVisuals(_left);    // the wires hang where the bones are this frame, not last
        if (_right.Active) UpdateVisuals(_right);
    }

    /// <summary>
    /// Physics steps run only with a full rig. Line forces apply only while gear is in use, but an
    /// active flip keeps stepping either way.
    /// </summary>
    public override void OnFixedUpdate()
    {
        if (_rig == null || _rig.physicsRig == null || _rig.controllerRig == null) return;
        try
        {
            if (GearInUse)
            {
                // Order: pulls, then rope limits, then the feel of the pull, then gas and
                // steering.
                ApplyPull(_left);
                ApplyPull(_right);
                ApplyRope(_left);
                ApplyRope(_right);
                ApplyPullFeel(_left);
                ApplyPullFeel(_right);
                ApplyGas();
                ApplySteer();
            }
            if (_flipActive) StepFlip(Time.fixedDeltaTime);
        }
        catch (System.Exception e)
        {
            // Errors are caught so one failing step does not break every physics frame, and they
            // are logged at most every two seconds.
            LogThrottled(ref _nextPhysicsErrorLog, "Physics error: ", e);
        }
    }

    private void Dbg(string message)
    {
        // Debug messages print only while the ApGunDebugLog preference is on.
        if (P.ApDebug.Value) LoggerInstance.Msg(message);
    }

    /// <summary>
    /// Each caller passes its own time field, so separate error sources throttle on their own.
    /// </summary>
    private void LogThrottled(ref float next, string prefix, System.Exception e)
    {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 2f;    // unscaled: keeps logging while time is frozen
        LoggerInstance.Error(prefix + e);
    }

    private bool EnsureRig()
    {
        // A rig that has been found is kept until a scene load clears it.
        if (_rig != null) return true;
        if (Time.time < _nextRigSearch) return false;
        // The rig search runs at most every two seconds of game time.
        _nextRigSearch = Time.time + 2f;
        _rig = Object.FindObjectOfType<RigManager>();
        if (_rig != null)
        {
            // Zeroing the avatar key makes RefreshAvatarParts, called next in OnUpdate, treat a
            // present avatar as new and re-find its parts.
            _avatarKey = 0;
            CacheBodyParts();               // different rig, different parts (FindParts runs the same frame in OnUpdate)
        }
        return _rig != null;
    }

    /// <summary>
    /// When the rig's avatar changes, drop the lines and parts tied to the old avatar
    /// and look them up again on the new one.
    /// </summary>
    private void RefreshAvatarParts()
    {
        Il2CppSLZ.VRMK.Avatar current = _rig.avatar;
        // The avatar's instance ID is its key, and 0 stands for no avatar. An unchanged key means
        // nothing needs to be redone.
        int key = current != null ? current.GetInstanceID() : 0;
        if (key == _avatarKey) return;
        _avatarKey = key;
        // Lines are released and their segments cleared before the old avatar's parts are dropped.
        Release(_left);
        Release(_right);
        ClearSegments(_left);
        ClearSegments(_right);
        CacheBodyParts();
        // Clears the factory references that belonged to the old avatar on both wires, so
        // PartsMissing reports them and FindParts looks again.
        foreach (Wire w in new[] { _left, _right })
            w.AvOrigin = w.AvHook = w.AvRope = w.CableSource = null;   // factory references of the old avatar
        _bladeBoxes.Clear();
        _reloadZones.Clear();                 // old avatar's body
        _s4Zones.Clear();
        _bladeBoxColliders.Clear();
        // Searched right away, without waiting for the throttled search in OnUpdate.
        FindParts();
    }

    private bool PartsMissing()
    {
        // True if any of the six factory references on either wire is missing.
        return _left.AvOrigin == null || _right.AvOrigin == null
            || _left.AvHook == null || _right.AvHook == null
            || _left.AvRope == null || _right.AvRope == null;
    }
}
