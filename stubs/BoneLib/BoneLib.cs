// Stand-in for BoneLib: the mod itself, which gives each game start a clean menu, and its crate spawning helper.
using System;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow.Warehouse;

[assembly: MelonInfo(typeof(BoneLib.BoneLibMod), "BoneLib", "1.0.0", "AOTPack stand-ins")]

namespace BoneLib
{
    public class BoneLibMod : MelonMod
    {
        public override void OnInitializeMelon() => BoneMenu.Page.Root = new BoneMenu.Page("Root", Color.white);
    }

    public static class HelperMethods
    {
        // Spawns the crate's object from the warehouse at the pose and scale given and calls back
        // with it; onDespawn runs when the spawned item is despawned. An unknown crate spawns nothing.
        public static void SpawnCrate(SpawnableCrateReference crateReference, Vector3 position, Quaternion rotation, Vector3 scale,
            bool ignorePolicy, Action<GameObject> spawnAction, Action<GameObject> despawnAction)
        {
            GameObject go = AssetWarehouse.Spawn(crateReference, position, rotation, scale, despawnAction);
            if (go != null) spawnAction?.Invoke(go);
        }
    }
}
