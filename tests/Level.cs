using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace AOTPack.Tests;

// A level as the game loads it: a floor, a wall whose face is 20 m ahead of the player (+z), and the
// player's rig with an avatar dressed with the ODM parts the mod looks for.
sealed class Level
{
    public Main Main;
    public RigManager Rig;
    public Transform Floor, Wall;

    public BaseController Left => Rig.controllerRig.leftController;
    public BaseController Right => Rig.controllerRig.rightController;
    public Rigidbody Pelvis => Rig.physicsRig.torso._pelvisRb;
    public Transform Part(string name) => Find(Rig.avatar.transform, name);

    // Starts the game (BoneLib and the mod unless other assemblies are named), loads the level and
    // runs extra, the test's own additions, inside the level's build.
    public static Level Start(Action<Level> extra = null, params string[] assemblies)
    {
        var level = new Level { Main = TestGame.Start(true, assemblies) };
        level.Load(1, "Test Level", extra);
        return level;
    }

    // Loads a level laid out as above, with a new rig, and runs extra inside its build.
    public void Load(int buildIndex, string sceneName, Action<Level> extra = null)
    {
        Loader.LoadLevel(buildIndex, sceneName, () =>
        {
            Floor = Box("Floor", new Vector3(0f, -0.5f, 10f), new Vector3(60f, 1f, 60f));
            Wall = Box("Wall", new Vector3(0f, 2.5f, 20.5f), new Vector3(20f, 5f, 1f));
            Rig = RigManager.Build("Player", Vector3.zero);
            Dress(Rig.avatar.transform);
            extra?.Invoke(this);
        });
    }

    // ODM origins, hooks and ropes (each rope with a template child that has a mesh) and two blade boxes.
    public static void Dress(Transform avatar)
    {
        foreach (string side in new[] { "L", "R" })
        {
            float x = side == "L" ? -0.2f : 0.2f;
            Empty("ODM_Origin_" + side, avatar, new Vector3(x, 0.9f, 0f));
            Empty("ODM_Hook_" + side, avatar, new Vector3(x, 0.9f, 0.1f));
            Transform rope = Empty("ODM_Rope_" + side, avatar, new Vector3(x, 0.9f, 0f));
            Transform piece = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
            piece.name = "Piece";
            piece.SetParent(rope, false);
            piece.localPosition = new Vector3(0f, 0f, 0.5f);
            piece.localScale = new Vector3(0.02f, 0.02f, 1f);
            Transform box = Empty("Blade_Box_" + side, avatar, new Vector3(x * 1.5f, 0.8f, -0.1f));
            box.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.3f, 0.1f);
        }
    }

    // An item named and barcoded as the mod recognises it, put in the hand.
    public static GameObject Item(string name, string barcode)
    {
        var go = new GameObject(name);
        go.AddComponent<Poolee>().SpawnableCrate = new SpawnableCrate(barcode);
        return go;
    }

    public static void Hold(Hand hand, GameObject item)
    {
        item.transform.SetPositionAndRotation(hand.transform.position, hand.transform.rotation);
        hand.m_CurrentAttachedGO = item;
    }

    // A button pressed for one frame and let go, then `after` frames more.
    public static void Press(Action<bool> button, int after)
    {
        button(true);
        Loader.Frame();
        button(false);
        Loader.Frames(after);
    }

    public static Transform Box(string name, Vector3 center, Vector3 size)
    {
        Transform t = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
        t.name = name;
        t.position = center;
        t.localScale = size;
        return t;
    }

    public static Transform Empty(string name, Transform parent, Vector3 local)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    // The live, active objects of that name, oldest first.
    public static Transform[] Named(string name) =>
        UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == name).ToArray();

    // The volumes of every one-shot played with that clip, on any source.
    public static List<float> Heard(string clip) => UnityEngine.Object.FindObjectsOfType<AudioSource>()
        .SelectMany(s => s.OneShots).Where(o => o.Clip.name == clip).Select(o => o.Volume).ToList();

    public static Transform Find(Transform parent, string name) => Main.FindDeep(parent, name);
}
