// Stand-in for MelonLoader: the loader's own part, which loads the mods into the game and drives their callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MelonLoader;

public static class Loader
{
    public const string GameDeveloper = "Stress Level Zero", GameName = "BONELAB";

    static readonly List<MelonMod> mods = new();
    static float fixedTime;

    // Every line logged since the game started, as printed: "[Name] text", or "[Name] [Warning] text" / "[Name] [Error] text".
    public static List<string> Log { get; } = new();

    // Starts a fresh game and loads the given mod assemblies in order. The preferences file is kept.
    public static IReadOnlyList<MelonMod> Load(params string[] assemblyPaths)
    {
        UnityEngine.Object.ResetWorld();
        mods.Clear();
        Log.Clear();
        MelonPreferences.Reset();
        fixedTime = 0f;
        foreach (string path in assemblyPaths)
        {
            Assembly asm = Assembly.LoadFrom(Path.GetFullPath(path));
            MelonInfoAttribute info = asm.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) { Write("MelonLoader", "Error", "No MelonInfo in " + path); continue; }
            var games = asm.GetCustomAttributes<MelonGameAttribute>();
            if (games.Any() && !games.Any(g => g.Matches(GameDeveloper, GameName)))
            {
                Write("MelonLoader", "Error", info.Name + " is made for another game");
                continue;
            }
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mods.Add(mod);
            Write("MelonLoader", null, info.Name + " v" + info.Version + " by " + info.Author + " (" + Path.GetFileName(path) + ")");
            Run(mod, m => m.OnInitializeMelon());
        }
        return mods;
    }

    // Unloads the scene, lets `build` lay out the new one, then tells every mod.
    public static void LoadLevel(int buildIndex, string sceneName, Action build)
    {
        UnityEngine.Object.UnloadScene();
        build?.Invoke();
        foreach (MelonMod mod in mods) Run(mod, m => m.OnSceneWasInitialized(buildIndex, sceneName));
    }

    // One rendered frame: the fixed steps that fall due (each mod's OnFixedUpdate, then the physics step), then OnUpdate and OnLateUpdate.
    public static void Frame(float dt = 1f / 90f)
    {
        UnityEngine.Time.Advance(dt);
        fixedTime += UnityEngine.Time.deltaTime;
        float step = UnityEngine.Time.fixedDeltaTime;
        while (step > 0f && fixedTime >= step)
        {
            fixedTime -= step;
            foreach (MelonMod mod in mods) Run(mod, m => m.OnFixedUpdate());
            UnityEngine.Physics.Simulate(step);
        }
        foreach (MelonMod mod in mods) Run(mod, m => m.OnUpdate());
        foreach (MelonMod mod in mods) Run(mod, m => m.OnLateUpdate());
    }

    public static void Frames(int n, float dt = 1f / 90f)
    {
        for (int i = 0; i < n; i++) Frame(dt);
    }

    public static void Quit() => MelonPreferences.Save();

    // A callback that throws is logged as an error under the mod's name, and the game goes on.
    static void Run(MelonMod mod, Action<MelonMod> callback)
    {
        try { callback(mod); }
        catch (Exception e) { Write(mod.Info.Name, "Error", e.ToString()); }
    }

    internal static void Write(string name, string level, string text)
    {
        string line = "[" + name + "] " + (level == null ? "" : "[" + level + "] ") + text;
        Log.Add(line);
        Console.WriteLine(line);
    }
}
