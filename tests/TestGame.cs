using System;
using System.IO;
using System.Linq;
using MelonLoader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AOTPack.Tests;

// Starts the game the way the loader does, in a working folder of its own.
static class TestGame
{
    static readonly string folder = Directory.CreateTempSubdirectory("aotpack-tests").FullName;

    static TestGame() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);

    // Loads the named mod assemblies (default BoneLib, then the mod) and returns the mod's Main.
    // fresh: start with no preferences file, so every setting has its default.
    public static Main Start(bool fresh = true, params string[] assemblies)
    {
        Directory.SetCurrentDirectory(folder);
        if (fresh && Directory.Exists("UserData")) Directory.Delete("UserData", true);
        if (assemblies.Length == 0) assemblies = new[] { "BoneLib", "AOTPack" };
        var mods = Loader.Load(assemblies.Select(a => Path.Combine(AppContext.BaseDirectory, a + ".dll")).ToArray());
        return mods.OfType<Main>().Single();
    }

    public static MelonPreferences_Entry<T> Setting<T>(string id) => MelonPreferences.GetEntry<T>("ODMGear", id);

    public static void NoErrors() => Assert.DoesNotContain(Loader.Log, l => l.Contains("[Error]"));
}
