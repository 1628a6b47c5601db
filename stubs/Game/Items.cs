// Stand-in for the game's items: pooled spawnables with their crate and barcode, the warehouse that spawns them, entities and the blade component.
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Pool;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public string ID;
        public Barcode(string id) { ID = id; }
        public override string ToString() => ID;
    }

    public class SpawnableCrate
    {
        public Barcode Barcode;
        public SpawnableCrate(string barcodeId) { Barcode = new Barcode(barcodeId); }
    }

    public class SpawnableCrateReference
    {
        public Barcode Barcode;
        public SpawnableCrateReference(string barcodeId) { Barcode = new Barcode(barcodeId); }
    }

    // Maps a crate's barcode to the object it spawns. The host registers the objects (kept
    // inactive, so they are not part of the level themselves).
    public static class AssetWarehouse
    {
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public static void Register(string barcodeId, GameObject prefab) => prefabs[barcodeId] = prefab;

        // A live copy of the crate's object at the pose and scale given, pooled under the crate;
        // null when the barcode is unknown or its object is gone.
        public static GameObject Spawn(SpawnableCrateReference crate, Vector3 position, Quaternion rotation, Vector3 scale, Action<GameObject> onDespawn)
        {
            if (crate == null || crate.Barcode == null || !prefabs.TryGetValue(crate.Barcode.ID, out GameObject prefab) || prefab == null)
                return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            go.transform.localScale = scale;
            go.SetActive(true);
            Poolee poolee = go.GetComponent<Poolee>();
            if (poolee == null) poolee = go.AddComponent<Poolee>();
            poolee.SpawnableCrate = new SpawnableCrate(crate.Barcode.ID);
            poolee.despawned = onDespawn;
            return go;
        }
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    using Il2CppSLZ.Marrow.Warehouse;

    public class Poolee : MonoBehaviour
    {
        public SpawnableCrate SpawnableCrate;
        [NonSerialized] internal Action<GameObject> despawned;

        // Takes the item out of the level.
        public void Despawn()
        {
            GameObject go = gameObject;
            despawned?.Invoke(go);
            Destroy(go);
        }
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow
{
    // A blade's stab points and slash blades; what they impale hangs on joints of the blade's body.
    public class StabSlash : MonoBehaviour
    {
        public Rigidbody rb;
        public Il2CppReferenceArray<StabPoint> stabPoints = new Il2CppReferenceArray<StabPoint>(0);
        public Il2CppReferenceArray<SlashBlade> slashBlades = new Il2CppReferenceArray<SlashBlade>(0);

        public class ImpaleJoint : Il2CppObjectBase
        {
            public ConfigurableJoint joint;
        }

        public class StabPoint : Il2CppObjectBase
        {
            public Collider pointCollider;
            public Transform pointTran;
            public Il2CppReferenceArray<ImpaleJoint> stabJoints = new Il2CppReferenceArray<ImpaleJoint>(0);

            // Host side: the point runs into target.
            public void Stab(Rigidbody target) => stabJoints = Impale(stabJoints, pointCollider, target);
            public void UnStab(int index, bool destroyJoint) => Release(stabJoints, index, destroyJoint);
        }

        public class SlashBlade : Il2CppObjectBase
        {
            public Collider bladeCollider;
            public Transform bladeTran;
            public Il2CppReferenceArray<ImpaleJoint> bladeJoints = new Il2CppReferenceArray<ImpaleJoint>(0);

            // Host side: the blade cuts into target and sticks.
            public void Slash(Rigidbody target) => bladeJoints = Impale(bladeJoints, bladeCollider, target);
            public void UnSlash(int index, bool destroyJoint) => Release(bladeJoints, index, destroyJoint);
        }

        static Il2CppReferenceArray<ImpaleJoint> Impale(Il2CppReferenceArray<ImpaleJoint> joints, Collider by, Rigidbody target)
        {
            Rigidbody body = by.attachedRigidbody;
            ConfigurableJoint joint = (body != null ? body.gameObject : by.gameObject).AddComponent<ConfigurableJoint>();
            joint.connectedBody = target;
            var list = new List<ImpaleJoint>(joints ?? new Il2CppReferenceArray<ImpaleJoint>(0)) { new ImpaleJoint { joint = joint } };
            return list.ToArray();
        }

        // Lets go of what the joint holds, and takes the joint away when asked.
        static void Release(Il2CppReferenceArray<ImpaleJoint> joints, int index, bool destroyJoint)
        {
            ConfigurableJoint joint = joints[index]?.joint;
            if (joint == null) return;
            joint.connectedBody = null;
            if (destroyJoint) Destroy(joint);
        }
    }
}
