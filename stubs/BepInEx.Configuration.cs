// Stand-in for BepInEx 5's config file: "key = value" lines under "[section]" headers.
using System;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration;

/// <summary>
/// Rereads the file on each Bind and appends missing keys under a repeated header; BepInEx instead
/// loads once and saves the whole file.
/// </summary>
public class ConfigFile
{
    private readonly string path;

    public ConfigFile(string path)
    {
        this.path = path;
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        string current = null;
        foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
        {
            var text = line.Trim();
            if (text.StartsWith("[") && text.EndsWith("]"))
            {
                current = text.Substring(1, text.Length - 2);
                continue;
            }
            int eq = text.IndexOf('=');
            if (current == section && eq > 0 && text.Substring(0, eq).Trim() == key)
                return new ConfigEntry<T>((T)Convert.ChangeType(text.Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture));
        }

        // An absent entry is written with its default, so the user finds it to edit.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.AppendAllText(path, $"[{section}]\n## {description}\n{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}\n\n");
        return new ConfigEntry<T>(defaultValue);
    }
}

public class ConfigEntry<T>
{
    internal ConfigEntry(T value)
    {
        Value = value;
    }

    public T Value { get; }
}
