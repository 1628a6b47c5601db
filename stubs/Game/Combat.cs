// Stand-in for the game's combat: attacks, NPCs with their puppet, muscles and brain health, breakables, impact effects and decals.
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None, Piercing, Blunt }

    public class Attack
    {
        public float damage;
        public Vector3 normal, origin, direction;
        public Collider collider;
        public AttackType attackType;
    }

    public class Spawnable
    {
        public SpawnableCrateReference crateRef;
    }

    // How a surface answers a hit: its bullet decal, the tint of its particles and its material level per attack type.
    public class SurfaceData
    {
        public class MaterialLevel
        {
            public string name;
            public MaterialLevel(string name) { this.name = name; }
        }

        public Spawnable bulletDecalSpawnable = new Spawnable();
        public Color ParicleColorTint = Color.white;
        public Dictionary<AttackType, MaterialLevel> materialLevels = new Dictionary<AttackType, MaterialLevel>();
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    // Plays the surface's impact effect once for each attack it receives (counted here).
    public class ImpactProperties : MonoBehaviour
    {
        public SurfaceData surfaceData;
        [NonSerialized] public int effectsPlayed;
        [NonSerialized] public Attack lastAttack;

        public void ReceiveAttack(Attack attack)
        {
            effectsPlayed++;
            lastAttack = attack;
        }

        public SurfaceData.MaterialLevel GetMaterialFromAttack(AttackType type) =>
            surfaceData != null && surfaceData.materialLevels.TryGetValue(type, out var level) ? level : null;
    }
}

namespace Il2CppSLZ.Marrow.VFX
{
    // Records the projection it was asked to create.
    public class DecalProjector : MonoBehaviour
    {
        [NonSerialized] public SurfaceData.MaterialLevel level;
        [NonSerialized] public Collider target;
        [NonSerialized] public Color tint;
        [NonSerialized] public int created;

        public void SetVariablesAndCreate(SurfaceData.MaterialLevel level, Collider target, Color tint)
        {
            this.level = level;
            this.target = target;
            this.tint = tint;
            created++;
        }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class PuppetMaster : MonoBehaviour
    {
        public bool isDead;
        public void Kill() => isDead = true;
    }

    // One muscle of an NPC: attacks on it go on to the NPC's health.
    public class MuscleCollisionBroadcaster : MonoBehaviour
    {
        public PuppetMaster puppetMaster;

        public void ReceiveAttack(Attack attack)
        {
            AIBrain brain = puppetMaster != null ? puppetMaster.GetComponentInParent<AIBrain>() : GetComponentInParent<AIBrain>();
            if (brain != null && brain.behaviour != null && brain.behaviour.health != null)
                brain.behaviour.health.TakeDamage(attack.damage);
        }
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        public BehaviourBaseNav behaviour;
        public bool isDead;

        public AIBrain() { behaviour = new BehaviourBaseNav { health = new SubBehaviourHealth { brain = this } }; }

        // Host side: a standing NPC at position with hitPoints of health: brain on the root, its
        // puppet under it, and pelvis, chest and head muscles (loose bodies without gravity).
        public static AIBrain Build(string name, Vector3 position, float hitPoints)
        {
            var root = new GameObject(name);
            root.transform.position = position;
            AIBrain brain = root.AddComponent<AIBrain>();
            brain.behaviour.health.maxHitPoints = brain.behaviour.health.cur_hp = hitPoints;
            var puppetGo = new GameObject("PuppetMaster");
            puppetGo.transform.SetParent(root.transform, false);
            PuppetMaster puppet = puppetGo.AddComponent<PuppetMaster>();
            Muscle<BoxCollider>(puppet, "Pelvis", 0.95f, 15f).size = new Vector3(0.35f, 0.3f, 0.25f);
            Muscle<BoxCollider>(puppet, "Chest", 1.3f, 20f).size = new Vector3(0.4f, 0.4f, 0.25f);
            Muscle<SphereCollider>(puppet, "Head", 1.65f, 5f).radius = 0.11f;
            return brain;
        }

        static T Muscle<T>(PuppetMaster puppet, string name, float height, float mass) where T : Collider, new()
        {
            var go = new GameObject(name);
            go.transform.SetParent(puppet.transform, false);
            go.transform.localPosition = new Vector3(0f, height, 0f);
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.useGravity = false;
            go.AddComponent<MuscleCollisionBroadcaster>().puppetMaster = puppet;
            return go.AddComponent<T>();
        }
    }

    public class BehaviourBaseNav : Il2CppObjectBase
    {
        public SubBehaviourHealth health;
    }

    public class SubBehaviourHealth : Il2CppObjectBase
    {
        public AIBrain brain;
        public float maxHitPoints = 100f;
        public float cur_hp = 100f;

        public void TakeDamage(float damage)
        {
            cur_hp -= damage;
            if (cur_hp <= 0f) Kill();
        }

        public void Kill()
        {
            if (brain != null) brain.isDead = true;
        }
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    // A breakable: damage comes off its health, and at zero it breaks and leaves the level.
    public class ObjectDestructible : MonoBehaviour
    {
        public float maxHealth = 100f;
        public float health = 100f;
        public bool isBroken;

        public void ReceiveAttack(Attack attack)
        {
            if (isBroken) return;
            health -= attack.damage;
            if (health > 0f) return;
            health = 0f;
            isBroken = true;
            gameObject.SetActive(false);
        }
    }
}
