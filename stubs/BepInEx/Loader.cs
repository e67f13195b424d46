// Stand-in for BepInEx's loader: paths, the plug-in attribute and base class, and the chainloader.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public static class Paths
{
    public static string BepInExRootPath { get; internal set; }
    public static string ConfigPath { get; internal set; }
}

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = new Version(Version);
    }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // Set in the constructor, so the plug-in has them in Awake, which runs as it is added.
    protected BaseUnityPlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPlugin>();
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
    }

    protected ManualLogSource Logger { get; }
    protected ConfigFile Config { get; }
}

/// <summary>
/// The host's part of BepInEx: Start(gameFolder) sets Paths to gameFolder/BepInEx, starts a fresh
/// LogOutput.log there, loads every BepInEx/plugins/*.dll (one already in the process is used as it is)
/// and adds each [BepInPlugin] class to one GameObject kept across scenes, which runs its Awake.
/// </summary>
public static class Chainloader
{
    public static void Start(string gameFolder)
    {
        Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
        Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
        var plugins = Path.Combine(Paths.BepInExRootPath, "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(plugins);
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
        var log = new ManualLogSource("BepInEx");
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (var file in Directory.GetFiles(plugins, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
        {
            var name = AssemblyName.GetAssemblyName(file).Name;
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
            foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) continue;
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                // As in BepInEx, one plug-in failing in Awake does not stop the others loading.
                try { manager.AddComponent(type); }
                catch (Exception e) { log.LogError($"Error loading [{info.Name}]: {e}"); }
            }
        }
        log.LogInfo("Chainloader startup complete");
    }
}
