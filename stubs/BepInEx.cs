// Stand-in for BepInEx 5's plugin base, attribute and log source: only what the plugin calls.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
    }

    public string GUID { get; }
    public string Name { get; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        // As the loader does, the config file and the log source come from the plugin's attribute.
        var info = GetType().GetCustomAttribute<BepInPlugin>();
        Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        Logger = new ManualLogSource(info.Name);
    }

    protected ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}

public class ManualLogSource
{
    private readonly string sourceName;

    public ManualLogSource(string sourceName)
    {
        this.sourceName = sourceName;
    }

    public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");

    public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
}
