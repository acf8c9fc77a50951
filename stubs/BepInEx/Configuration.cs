// Stand-in for BepInEx's settings: the "Key = value" lines of a .cfg file, when it exists, give the values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<string, string> _values = new();

    public ConfigFile(string path)
    {
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadAllLines(path))
        {
            var parts = line.Split('=', 2);
            if (parts.Length == 2 && !line.TrimStart().StartsWith('#')) _values[parts[0].Trim()] = parts[1].Trim();
        }
    }

    /// <summary>
    /// Ignores the section and writes no file, unlike BepInEx, which keys entries by section and
    /// saves them.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var entry = new ConfigEntry<T> { Value = defaultValue };
        if (_values.TryGetValue(key, out var text))
        {
            entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        return entry;
    }
}

public class ConfigEntry<T>
{
    public T Value { get; set; }
}
