/*
 * Plugin entry point: Awake stores the logger and settings, applies the Harmony patches, and
 * builds one hidden object, kept across scene loads, that hosts the runtime components.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SoundPropagation;

[BepInPlugin("teltedor.straftat.soundpropagation", "Sound Propagation", "1.4.1")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "teltedor.straftat.soundpropagation";
    public const string Name = "Sound Propagation";
    public const string Version = "1.4.1";

    internal static ManualLogSource Log;
    internal static SoundSettings Settings;

    private void Awake()
    {
        Log = Logger;
        Settings = new SoundSettings(Config);
        var harmony = new Harmony(Guid);
        VoiceRouting.Apply(harmony);
        VoiceFixes.Apply(harmony);
        VoiceSmoothing.Apply(harmony);
        var root = new GameObject("SoundPropagationRuntime");
        // Hidden from the hierarchy and never saved with a scene.
        root.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(root);
        root.AddComponent<SoundRuntime>();
        // Saved volumes load before the row patch and the runtime that reads them each frame are
        // set up.
        PlayerVolumes.Load();
        PlayerVolumeRows.Apply(harmony);
        root.AddComponent<PlayerVolumeRuntime>();
        MicTest.Init(root);
        AudioTabSettings.Init(root, Config);
        DebugCommands.Init(Config, root);
        Log.LogInfo($"{Name} {Version} loaded");
    }

}
