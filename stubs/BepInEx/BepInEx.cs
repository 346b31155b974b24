// Stand-in for BepInEx's plug-in API (BepInEx): the plug-in attributes, BaseUnityPlugin and Paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    /// <summary>
    /// The Version argument is ignored here; BepInEx keeps it as a Version property.
    /// </summary>
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
    }

    public string GUID { get; }
    public string Name { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    public enum DependencyFlags
    {
        HardDependency = 1
    }

    public BepInDependency(string GUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.GUID = GUID;
        this.Flags = Flags;
    }

    public string GUID { get; }
    public DependencyFlags Flags { get; }
}

// Where the loader keeps config files; the host sets it before loading plug-ins.
public static class Paths
{
    public static string ConfigPath { get; set; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin]");
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? string.Empty, info.GUID + ".cfg"));
        Logger = new ManualLogSource(info.Name);
    }

    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}
