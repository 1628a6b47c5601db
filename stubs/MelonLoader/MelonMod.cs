// Stand-in for MelonLoader: the mod base class, its logger and the assembly attributes that name a mod.
using System;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    /// <summary>
    /// The downloadLink argument is dropped here. MelonLoader's attribute keeps it as DownloadLink.
    /// </summary>
    public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
    {
        SystemType = type; Name = name; Version = version; Author = author;
    }
    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }
}

// A developer or name left null matches any game.
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class MelonGameAttribute : Attribute
{
    public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    public string Developer { get; }
    public string Name { get; }
    public bool Matches(string developer, string name) =>
        (Developer == null || Developer == developer) && (Name == null || Name == name);
}

public abstract class MelonMod
{
    public MelonInfoAttribute Info { get; internal set; }
    public MelonLogger.Instance LoggerInstance { get; internal set; }
    public virtual void OnInitializeMelon() { }
    public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    public virtual void OnUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnFixedUpdate() { }
}

public static class MelonLogger
{
    public sealed class Instance
    {
        public Instance(string name) { Name = name; }
        public string Name { get; }
        public void Msg(string txt) => Loader.Write(Name, null, txt);
        public void Warning(string txt) => Loader.Write(Name, "Warning", txt);
        public void Error(string txt) => Loader.Write(Name, "Error", txt);
    }
}
