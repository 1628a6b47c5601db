// Stand-in for MelonLoader: preferences, kept in UserData/MelonPreferences.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader;

public static class MelonPreferences
{
    static readonly List<MelonPreferences_Category> categories = new();
    // Every value the file held when read, by category then key, kept so Save writes back the ones
    // no entry claims.
    static Dictionary<string, Dictionary<string, string>> file;

    /// <summary>
    /// MelonLoader puts UserData under the game folder, while this stub follows the current working
    /// folder wherever the process was started.
    /// </summary>
    public static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        MelonPreferences_Category cat = categories.FirstOrDefault(c => c.Identifier == identifier);
        if (cat == null) categories.Add(cat = new MelonPreferences_Category(identifier));
        return cat;
    }

    public static MelonPreferences_Entry<T> GetEntry<T>(string category, string identifier) =>
        categories.FirstOrDefault(c => c.Identifier == category)?.GetEntry<T>(identifier);

    public static void Save()
    {
        var all = File();
        foreach (MelonPreferences_Category c in categories)
        {
            if (!all.TryGetValue(c.Identifier, out var keys)) all[c.Identifier] = keys = new();
            foreach (MelonPreferences_Entry e in c.Entries) keys[e.Identifier] = e.Text;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        using var w = new StreamWriter(FilePath);
        foreach (var (cat, keys) in all)
        {
            w.WriteLine("[" + cat + "]");
            // Values are written bare, strings included, and File() reads them back the same way.
            // MelonLoader writes this file as TOML with quoted strings, so a string saved there
            // comes back here with its quotes as part of the text.
            foreach (var (key, value) in keys) w.WriteLine(key + " = " + value);
            w.WriteLine();
        }
    }

    // A fresh game: no categories registered, the file read again when an entry is next created.
    internal static void Reset()
    {
        categories.Clear();
        file = null;
    }

    internal static string Saved(string category, string identifier) =>
        File().TryGetValue(category, out var keys) && keys.TryGetValue(identifier, out string v) ? v : null;

    static Dictionary<string, Dictionary<string, string>> File()
    {
        if (file != null) return file;
        file = new();
        if (!System.IO.File.Exists(FilePath)) return file;
        Dictionary<string, string> keys = null;
        foreach (string raw in System.IO.File.ReadAllLines(FilePath))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                string cat = line[1..^1].Trim();
                if (!file.TryGetValue(cat, out keys)) file[cat] = keys = new();
            }
            else if (keys != null && line.IndexOf('=') is int eq and > 0)
                keys[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return file;
    }
}

public sealed class MelonPreferences_Category
{
    internal MelonPreferences_Category(string identifier) { Identifier = identifier; }
    public string Identifier { get; }
    public List<MelonPreferences_Entry> Entries { get; } = new();

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
    {
        if (GetEntry<T>(identifier) is { } existing) return existing;
        var e = new MelonPreferences_Entry<T>(identifier, default_value, display_name ?? identifier, description);
        string saved = MelonPreferences.Saved(Identifier, identifier);
        if (saved != null)
        {
            try { e.Value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }   // an unreadable value keeps the default, as it is written back on Save
        }
        Entries.Add(e);
        return e;
    }

    public MelonPreferences_Entry<T> GetEntry<T>(string identifier) =>
        Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(e => e.Identifier == identifier);
}

public abstract class MelonPreferences_Entry
{
    public string Identifier { get; protected init; }
    public string DisplayName { get; protected init; }
    public string Description { get; protected init; }
    // The value as the file holds it.
    internal abstract string Text { get; }
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    internal MelonPreferences_Entry(string identifier, T defaultValue, string displayName, string description)
    {
        Identifier = identifier; DisplayName = displayName; Description = description;
        DefaultValue = Value = defaultValue;
    }
    public T DefaultValue { get; }
    public T Value { get; set; }
    internal override string Text => Value is bool b ? (b ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
}
