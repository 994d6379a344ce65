// Stand-in for MelonLoader: the mod base class, its logger, preferences read from
// UserData/MelonPreferences.cfg, and the attribute that injects a type into Il2Cpp.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MelonLoader;

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; } = new();

    public virtual void OnInitializeMelon() { }

    public virtual void OnUpdate() { }
}

public static class MelonLogger
{
    public class Instance { }
}

public static class MelonPreferences
{
    // Where MelonLoader keeps them, under the game's folder (here the working directory).
    private const string FilePath = "UserData/MelonPreferences.cfg";

    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        // The file holds a "[Category]" line, then "Entry = value" lines, with "#" comments.
        var values = new Dictionary<string, string>();
        string section = null;
        foreach (var raw in File.Exists(FilePath) ? File.ReadAllLines(FilePath) : Array.Empty<string>())
        {
            var line = raw.Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith('['))
            {
                section = line.Trim('[', ']');
            }
            else if (section == identifier && !line.StartsWith('#') && equals > 0)
            {
                values[line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }
        return new MelonPreferences_Category(values);
    }
}

public class MelonPreferences_Category
{
    private readonly Dictionary<string, string> values;

    internal MelonPreferences_Category(Dictionary<string, string> values) => this.values = values;

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
    {
        return new MelonPreferences_Entry<T>
        {
            Value = values.TryGetValue(identifier, out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : default_value
        };
    }
}

public class MelonPreferences_Entry<T>
{
    public T Value { get; set; }
}

// MelonLoader injects types marked with this into Il2Cpp when it loads the mod.
[AttributeUsage(AttributeTargets.Class)]
public class RegisterTypeInIl2Cpp : Attribute { }
