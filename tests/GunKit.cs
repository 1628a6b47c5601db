using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace AOTPack.Tests;

// An AP gun or S4 as the game spawns it: a pooled root (barcode, else its name tells the kind), an
// ODM..Function part with origin, hook and rope (rope with a cube template), the mountable barrel,
// a muzzle facing +z, an inactive bullet template and a barrel zone whose name ends in the side.
public static class GunKit
{
    public static GameObject Gun(string name, string barcode, string zoneSide = "R")
    {
        var root = new GameObject(name);
        if (barcode != null) root.AddComponent<Poolee>().SpawnableCrate = new SpawnableCrate(barcode);
        Transform func = Level.Empty("ODM_APGun_Function", root.transform, Vector3.zero);
        Level.Empty("Origin", func, new Vector3(0f, 0.05f, 0.1f));
        Level.Empty("Hook", func, new Vector3(0f, 0.05f, 0.3f)).gameObject.AddComponent<SphereCollider>().radius = 0.03f;
        Transform rope = Level.Empty("Rope", func, new Vector3(0f, 0.05f, 0.1f));
        Transform piece = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
        piece.SetParent(rope, false);
        piece.localScale = new Vector3(0.01f, 0.01f, 1f);
        Transform barrel = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
        barrel.name = "APGunBarrel";
        barrel.SetParent(root.transform, false);
        barrel.localPosition = new Vector3(0f, 0.05f, 0.2f);
        barrel.localScale = new Vector3(0.04f, 0.04f, 0.2f);
        barrel.GetComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Steel" };
        Level.Empty("Muzzle", root.transform, new Vector3(0f, 0.05f, 0.32f));
        Transform bullet = Level.Empty("Bullet", root.transform, Vector3.zero);
        bullet.gameObject.AddComponent<SphereCollider>().radius = 0.01f;
        bullet.gameObject.SetActive(false);
        Level.Empty("BarrelZone_" + zoneSide, root.transform, new Vector3(0f, -0.1f, 0f));
        return root;
    }

    // The avatar's reload zones: a BarrelReloadZone at the right hip and an S4 zone on each thigh.
    public static void Zones(Transform avatar)
    {
        Zone("BarrelReloadZone", avatar, new Vector3(0.25f, 0.9f, 0.1f));
        Zone("S4_ReloadZone_L", avatar, new Vector3(-0.2f, 0.6f, 0.1f));
        Zone("S4_ReloadZone_R", avatar, new Vector3(0.2f, 0.6f, 0.1f));
    }

    static void Zone(string name, Transform avatar, Vector3 at) =>
        Level.Empty(name, avatar, at).gameObject.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
}
