// Stand-in for the game's player rig: the rig manager with its physics rig, controller rig, hands, grips and health.
using System;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Utilities;

namespace Il2CppSLZ.Marrow
{
    public class Rig : MonoBehaviour { }

    // The player's rig as the game builds it at level load. The mod finds the oldest live one, so a
    // host builds the local player's rig before any other player's.
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;
        public Il2CppSLZ.VRMK.Avatar avatar;
        public Seat activeSeat;

        // Host side: a whole standing rig at position, facing the root's forward (+z until the host turns it).
        public static RigManager Build(string name, Vector3 position)
        {
            var root = new GameObject(name);
            root.transform.position = position;
            RigManager rig = root.AddComponent<RigManager>();

            Transform physT = Child(root.transform, "PhysicsRig", Vector3.zero);
            PhysicsRig phys = physT.gameObject.AddComponent<PhysicsRig>();
            var receiver = physT.gameObject.AddComponent<PlayerDamageReceiver>();
            receiver.health = root.AddComponent<Player_Health>();
            // 70 kg in all, every body loose and without gravity: the game's locomotion holds the player up.
            phys.torso = new PhysTorso
            {
                _pelvisRb = Body<CapsuleCollider>(physT, "Pelvis", new Vector3(0f, 0.95f, 0f), 14f, 0.15f, 0.3f),
                _spineRb = Body<CapsuleCollider>(physT, "Spine", new Vector3(0f, 1.15f, 0f), 9f, 0.13f, 0.3f),
                _chestRb = Body<CapsuleCollider>(physT, "Chest", new Vector3(0f, 1.35f, 0f), 14f, 0.16f, 0.35f),
                _headRb = Body<SphereCollider>(physT, "Head", new Vector3(0f, 1.65f, 0f), 5f, 0.11f),
            };
            phys.m_pelvis = phys.torso._pelvisRb.transform;
            phys.m_head = phys.torso._headRb.transform;
            phys.rbKnee = Body<SphereCollider>(physT, "Knee", new Vector3(0f, 0.5f, 0f), 5f, 0.1f);
            phys.rbFeet = Body<SphereCollider>(physT, "Feet", new Vector3(0f, 0.1f, 0f), 5f, 0.1f);
            phys.knee = phys.rbKnee.gameObject;
            phys.feet = phys.rbFeet.gameObject;
            phys.legLf = Leg(physT, "Lf", -0.1f);
            phys.legRt = Leg(physT, "Rt", 0.1f);
            phys.leftHand = HandAt(physT, "Hand (left)", new Vector3(-0.25f, 1.2f, 0.35f));
            phys.rightHand = HandAt(physT, "Hand (right)", new Vector3(0.25f, 1.2f, 0.35f));
            rig.physicsRig = phys;

            Transform openT = Child(root.transform, "OpenControllerRig", Vector3.zero);
            OpenControllerRig open = openT.gameObject.AddComponent<OpenControllerRig>();
            open.m_head = Child(openT, "Head", new Vector3(0f, 1.65f, 0f));
            open.leftController = Child(openT, "LeftController", new Vector3(-0.25f, 1.2f, 0.35f)).gameObject.AddComponent<BaseController>();
            open.rightController = Child(openT, "RightController", new Vector3(0.25f, 1.2f, 0.35f)).gameObject.AddComponent<BaseController>();
            rig.controllerRig = open;

            rig.avatar = Child(root.transform, "Avatar", Vector3.zero).gameObject.AddComponent<Il2CppSLZ.VRMK.Avatar>();
            return rig;
        }

        // Host side: the player changes avatar; the old one goes and a fresh, undressed one takes its place.
        public Il2CppSLZ.VRMK.Avatar SwapAvatar(string name)
        {
            if (avatar != null) Destroy(avatar.gameObject);
            avatar = Child(transform, name, Vector3.zero).gameObject.AddComponent<Il2CppSLZ.VRMK.Avatar>();
            return avatar;
        }

        static Transform Child(Transform parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go.transform;
        }

        static Rigidbody Body<T>(Transform parent, string name, Vector3 local, float mass, float radius, float length = 0f) where T : Collider, new()
        {
            GameObject go = Child(parent, name, local).gameObject;
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.useGravity = false;
            rb.isKinematic = false;
            T c = go.AddComponent<T>();
            if (c is SphereCollider s) s.radius = radius;
            else if (c is CapsuleCollider k) { k.radius = radius; k.height = length; }
            else if (c is BoxCollider b) b.size = new Vector3(2f * radius, 2f * radius, length);
            return rb;
        }

        static PhysLimb Leg(Transform parent, string side, float x) => new PhysLimb
        {
            rbUpper = Body<CapsuleCollider>(parent, "UpperLeg" + side, new Vector3(x, 0.7f, 0f), 4f, 0.08f, 0.45f),
            rbLower = Body<CapsuleCollider>(parent, "LowerLeg" + side, new Vector3(x, 0.3f, 0f), 3f, 0.06f, 0.4f),
            rbEnd = Body<BoxCollider>(parent, "Foot" + side, new Vector3(x, 0.05f, 0.05f), 1f, 0.05f, 0.25f),
        };

        static Hand HandAt(Transform parent, string name, Vector3 local)
        {
            Rigidbody rb = Body<BoxCollider>(parent, name, local, 1f, 0.045f, 0.18f);
            Hand hand = rb.gameObject.AddComponent<Hand>();
            hand.rb = rb;
            return hand;
        }
    }

    public class PhysicsRig : Rig
    {
        public PhysTorso torso;
        public Transform m_head, m_pelvis;
        public GameObject knee, feet;
        public Rigidbody rbKnee, rbFeet;
        public PhysLimb legLf, legRt;
        public Hand leftHand, rightHand;
        public PhysGrounder physG = new PhysGrounder();
        public bool ballLocoEnabled = true;
        public bool legsPhysical;

        /// <summary>
        /// Each of these only sets a flag here and leaves the bodies, joints and locomotion as they
        /// were, unlike the game's rig, which really goes limp or stands back up.
        /// </summary>
        public void RagdollRig() => torso.shutdown = true;
        public void TurnOnRig()
        {
            torso.shutdown = false;
            legLf.shutdown = legRt.shutdown = false;
        }
        public void UnRagdollRig()
        {
            torso.shutdown = false;
            legsPhysical = false;
        }
        public void PhysicalLegs() => legsPhysical = true;
        public void DisableBallLoco() => ballLocoEnabled = false;
        public void EnableBallLoco() => ballLocoEnabled = true;
    }

    public class PhysTorso : Il2CppObjectBase
    {
        public Rigidbody _pelvisRb, _spineRb, _chestRb, _headRb;
        public bool shutdown;
    }

    public class PhysLimb : Il2CppObjectBase
    {
        public Rigidbody rbUpper, rbLower, rbEnd;
        public bool shutdown;
        public void ShutdownLimb() => shutdown = true;
    }

    // Whether the player stands on something is the level's to set.
    public class PhysGrounder : Il2CppObjectBase
    {
        public bool isGrounded = true;
    }

    public class Seat : MonoBehaviour { }

    public class ControllerRig : Rig
    {
        public BaseController leftController, rightController;
    }

    public class OpenControllerRig : ControllerRig
    {
        public Transform m_head;
    }

    // What the player does with one controller, set by the host between frames. A press counts as
    // "down" during the next frame only (by Time.frameCount).
    public class BaseController : MonoBehaviour
    {
        [NonSerialized] bool _a, _b, _trigger;
        [NonSerialized] int _aDown = -1, _bDown = -1, _triggerDown = -1;
        public Vector2 Stick;

        public void SetA(bool held) => Set(ref _a, ref _aDown, held);
        public void SetB(bool held) => Set(ref _b, ref _bDown, held);
        public void SetTrigger(bool held) => Set(ref _trigger, ref _triggerDown, held);

        static void Set(ref bool state, ref int downFrame, bool held)
        {
            if (held && !state) downFrame = Time.frameCount + 1;
            state = held;
        }

        public bool GetAButton() => _a;
        public bool GetAButtonDown() => _aDown == Time.frameCount;
        public bool GetBButton() => _b;
        public bool GetBButtonDown() => _bDown == Time.frameCount;
        public bool GetPrimaryInteractionButton() => _trigger;
        public bool GetPrimaryInteractionButtonDown() => _triggerDown == Time.frameCount;
        public Vector2 GetThumbStickAxis() => Stick;
    }

    // A hand holds m_CurrentAttachedGO through the grip in AttachedReceiver; the host sets both.
    public class Hand : MonoBehaviour
    {
        public Rigidbody rb;
        public GameObject m_CurrentAttachedGO;
        public MonoBehaviour AttachedReceiver;
    }

    public class Grip : MonoBehaviour
    {
        // Where the holding hand sits: the grip's own pose.
        public SimpleTransform GetTargetInWorld(Hand hand) => new SimpleTransform(transform.position, transform.rotation);
    }

    public class Player_Health : MonoBehaviour
    {
        public float max_Health = 100f;
        public float curr_Health = 100f;

        /// <summary>
        /// Health only stops at zero here and nothing follows, whereas in the game a player whose
        /// health reaches zero can die.
        /// </summary>
        public void TakeDamage(float damage) => curr_Health = Mathf.Max(0f, curr_Health - damage);
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public Player_Health health;

        public void ReceiveAttack(Attack attack)
        {
            if (health != null && attack != null) health.TakeDamage(attack.damage);
        }
    }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public struct SimpleTransform
    {
        public Vector3 position;
        public Quaternion rotation;
        public SimpleTransform(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }
}

namespace Il2CppSLZ.VRMK
{
    // The avatar the rig wears: a transform the level dresses with parts.
    public class Avatar : MonoBehaviour { }
}
