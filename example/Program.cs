// The host's part, as the loader and the game play it: start the game with BoneLib and the mod, load
// a level with a wall 20 m ahead, hold an ODM sword's trigger aimed at the wall, and print the distances.
using System;
using System.IO;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

const int Fps = 90;
string dir = AppContext.BaseDirectory;
Loader.Load(Path.Combine(dir, "BoneLib.dll"), Path.Combine(dir, "AOTPack.dll"));

RigManager rig = null;
Transform wall = null, hook = null;
Loader.LoadLevel(1, "Example Level", () =>
{
    Box("Floor", new Vector3(0f, -0.5f, 10f), new Vector3(40f, 1f, 40f));
    wall = Box("Wall", new Vector3(0f, 2.5f, 20.5f), new Vector3(20f, 5f, 1f));   // front face at z = 20
    // The rig faces +z, so its right controller points at the wall.
    rig = RigManager.Build("Player", Vector3.zero);
    // The gear's right hook, a part of the avatar the mod looks for; it shows the hook while a line is out.
    hook = new GameObject("ODM_Hook_R").transform;
    hook.SetParent(rig.avatar.transform, false);
    Hand hand = rig.physicsRig.rightHand;
    var sword = new GameObject("ODM Sword");
    sword.AddComponent<Poolee>().SpawnableCrate = new SpawnableCrate("Example.Weapons.ODMSword");
    sword.transform.SetPositionAndRotation(hand.transform.position, hand.transform.rotation);
    hand.m_CurrentAttachedGO = sword;
});

Loader.Frames(Fps / 10);
BaseController trigger = rig.controllerRig.rightController;
Distance();
Console.WriteLine("Right trigger held");
trigger.SetTrigger(true);
for (int f = 1; f <= 3 * Fps; f++)
{
    Loader.Frame();
    if (f % (Fps / 2) == 1) Distance();   // the first frame after the press, then every half second
}
Console.WriteLine("Right trigger released");
trigger.SetTrigger(false);
Loader.Frames(Fps / 10);
Distance();
Loader.Quit();

void Distance()
{
    float z = rig.physicsRig.torso._pelvisRb.position.z;
    float face = wall.position.z - wall.lossyScale.z / 2f;
    string line = hook.gameObject.activeSelf ? $"hook {face - hook.position.z:0.0} m" : "hook stowed";
    Console.WriteLine($"t = {Time.time:0.00} s: player {face - z:0.0} m from the wall, {line}");
}

static Transform Box(string name, Vector3 center, Vector3 size)
{
    GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
    go.name = name;
    go.transform.position = center;
    go.transform.localScale = size;
    return go.transform;
}
