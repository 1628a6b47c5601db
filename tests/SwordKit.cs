using Il2CppSLZ.Marrow;
using UnityEngine;

namespace AOTPack.Tests;

// A whole ODM sword as a maker would build it (every part a cube with a mesh, material and box):
// blade along the sword's +y, the grip at the root.
public static class SwordKit
{
    // Root (Poolee "Test.ODMSword", body) > Grip (Grip + box), ODM_Handle (0.1 m below the grip),
    // Blade (StabSlash: ODM_Blade_Stub, ODM_Blade_1..3 of 0.2 m with meshes, stab and slash boxes
    // from the stub to 0.2 m past the last chunk, their points at the box's tip), ThunderSpearZone (box; Primary, Secondary, Third).
    public static GameObject Sword(string name = "ODM Sword")
    {
        GameObject root = Level.Item(name, "Test.ODMSword");
        Rigidbody rb = root.AddComponent<Rigidbody>();
        rb.useGravity = false;
        Transform grip = Level.Empty("Grip", root.transform, Vector3.zero);
        grip.gameObject.AddComponent<Grip>();
        grip.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.04f, 0.15f, 0.04f);
        Level.Empty("ODM_Handle", root.transform, new Vector3(0f, -0.1f, 0f));

        Transform blade = Level.Empty("Blade", root.transform, new Vector3(0f, 0.1f, 0f));
        StabSlash ss = blade.gameObject.AddComponent<StabSlash>();
        ss.rb = rb;
        Part("ODM_Blade_Stub", blade, new Vector3(0f, 0.025f, 0f), new Vector3(0.02f, 0.05f, 0.04f));
        for (int i = 1; i <= 3; i++)
            Part("ODM_Blade_" + i, blade, new Vector3(0f, 0.05f + 0.2f * i - 0.1f, 0f), new Vector3(0.01f, 0.2f, 0.04f));
        BoxCollider Box(string n)
        {
            var c = Level.Empty(n, blade, Vector3.zero).gameObject.AddComponent<BoxCollider>();
            c.center = new Vector3(0f, 0.45f, 0f);
            c.size = new Vector3(0.01f, 0.8f, 0.04f);
            return c;
        }
        BoxCollider stab = Box("Stab"), slash = Box("Slash");
        ss.stabPoints = new[] { new StabSlash.StabPoint { pointCollider = stab, pointTran = Level.Empty("StabTip", blade, new Vector3(0f, 0.85f, 0f)) } };
        ss.slashBlades = new[] { new StabSlash.SlashBlade { bladeCollider = slash, bladeTran = Level.Empty("SlashEdge", blade, new Vector3(0f, 0.85f, 0f)) } };

        Transform zone = Level.Empty("ThunderSpearZone", root.transform, new Vector3(0f, -0.05f, 0.1f));
        zone.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
        string[] slots = { "Primary", "Secondary", "Third" };
        for (int i = 0; i < 3; i++)
            Part(slots[i], zone, new Vector3(0.05f * (i - 1), 0f, 0.05f), new Vector3(0.03f, 0.03f, 0.3f));
        return root;
    }

    // A spear item (its barcode tells one spear or three) held in the hand inside the sword's spear zone.
    public static GameObject Spears(Hand hand, GameObject sword, string barcode)
    {
        GameObject item = Level.Item("Spears", barcode);
        item.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
        Level.Hold(hand, item);
        item.transform.position = Level.Find(sword.transform, "ThunderSpearZone").position;
        return item;
    }

    static Transform Part(string name, Transform parent, Vector3 local, Vector3 scale)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.GetComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Steel" };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        go.transform.localScale = scale;
        return go.transform;
    }
}
