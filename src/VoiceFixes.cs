/*
 * Patches two of the game's voice chat methods with postfixes, and offers a debug command that
 * changes and reports voice state. After FirstPersonController.OnDisable, KeepVoiceKey enables the
 * player's voice input action again if it was left disabled. After ClientInstance.VoiceChat,
 * MicOffMeansOff stops the owner's lobby recorder and its talking flag when voice chat is turned
 * off in the game's settings. Both postfixes check On, where Override set by Debug takes priority
 * over the config value, and each counts its actions for the status line that Debug returns.
 */
using System.Globalization;
using HarmonyLib;
using HeathenEngineering.SteamworksIntegration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SoundPropagation;

/// <summary>
/// Fixes to the game's voice chat: the voice key is enabled again when the player's
/// body disables it, and with voice chat turned off the microphone really stops.
/// </summary>
internal static class VoiceFixes
{
    /// <summary>
    /// null means the config setting decides; Debug sets true, false or back to null.
    /// </summary>
    public static bool? Override;
    private static int _keyRestored;
    private static int _micStopped;

    private static bool On => Override ?? Plugin.Settings.VoiceFixes.Value;

    public static void Apply(Harmony harmony)
    {
        var disable = AccessTools.DeclaredMethod(typeof(FirstPersonController), "OnDisable");
        var voiceChat = AccessTools.DeclaredMethod(typeof(ClientInstance), "VoiceChat");
        // Both methods must be found, or neither is patched.
        if (disable == null || voiceChat == null)
        {
            Plugin.Log.LogWarning($"Voice fixes: game methods not found (FirstPersonController.OnDisable {disable != null}, ClientInstance.VoiceChat {voiceChat != null}); the game's voice chat bugs stay");
            return;
        }
        harmony.Patch(disable, postfix: new HarmonyMethod(typeof(VoiceFixes), nameof(KeepVoiceKey)));
        harmony.Patch(voiceChat, postfix: new HarmonyMethod(typeof(VoiceFixes), nameof(MicOffMeansOff)));
    }

    /// <summary>
    /// inputActions may be null, and then so is the key.
    /// </summary>
    private static InputAction VoiceKey => InputManager.inputActions?.Player.VoiceChat;

    private static void KeepVoiceKey()
    {
        // Nothing happens while no ClientInstance.Instance exists.
        if (!On || !ClientInstance.Instance)
        {
            return;
        }
        var key = VoiceKey;
        // Only a key that is actually disabled gets enabled, so _keyRestored counts real restores.
        if (key == null || key.enabled)
        {
            return;
        }
        key.Enable();
        _keyRestored++;
    }

    private static void MicOffMeansOff(ClientInstance __instance)
    {
        // Acts only on the local player's own instance and only while the game's voice chat
        // setting is off; without a Settings instance it does nothing.
        if (!On || !__instance.IsOwner || Settings.Instance == null || Settings.Instance.enableVoiceChat)
        {
            return;
        }
        var recorder = LobbyRecorder(__instance);
        if (recorder && recorder.IsRecording)
        {
            recorder.IsRecording = false;
            // The pause manager's own isRecording flag is cleared as well, so it agrees with the
            // stopped recorder.
            var pause = LobbyPause(__instance);
            if (pause)
            {
                pause.isRecording = false;
            }
            _micStopped++;
        }
        // The talking flag is cleared even when no recorder was running.
        if (__instance.IsTalking)
        {
            __instance.SetTalking(false);
        }
    }

    /// <summary>
    /// parts[1] picks the subcommand, and parts[0] is never read. "fix" and "chat" change state and
    /// then fall through to the status line, so "voice fix off" returns a status that says "fixes
    /// off". "tone" and "mic-test" return their own results. Anything else just returns the status.
    /// </summary>
    public static string Debug(string[] parts)
    {
        if (parts.Length >= 3 && parts[1] == "fix")
        {
            switch (parts[2])
            {
                case "on":
                    Override = true;
                    break;
                case "off":
                    Override = false;
                    break;
                case "config":
                    Override = null;
                    break;
                default:
                    return "error: voice fix on|off|config";
            }
        }
        if (parts.Length >= 3 && parts[1] == "chat")
        {
            if (Settings.Instance == null)
            {
                return "error: no Settings";
            }
            if (parts[2] != "on" && parts[2] != "off")
            {
                return "error: voice chat on|off";
            }
            Settings.Instance.enableVoiceChat = parts[2] == "on";
        }
        if (parts.Length >= 2 && parts[1] == "tone")
        {
            // The seconds argument is parsed with the invariant culture; 3 s is used when it is
            // missing or cannot be parsed.
            return VoiceSmoothing.Tone(parts.Length >= 3
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : 3f);
        }
        if (parts.Length >= 3 && parts[1] == "mic-test")
        {
            return MicTest.SetTest(parts[2] == "on");
        }
        var client = ClientInstance.Instance;
        var key = VoiceKey;
        var settings = Settings.Instance;
        var body = "none";
        // Reports the recorder of the body the local player owns; "none" stays if no such body
        // exists.
        foreach (var player in Object.FindObjectsOfType<FirstPersonController>())
        {
            if (player.IsOwner)
            {
                var recorder = BodyRecorder(player);
                body = recorder ? recorder.IsRecording ? "recording" : "idle" : "no recorder";
            }
        }
        var lobby = client ? LobbyRecorder(client) : null;
        return "ok fixes " + (On ? "on" : "off")
            + "; voice key " + (key == null ? "missing" : key.enabled ? "enabled" : "DISABLED")
            + "; voice chat " + (settings == null ? "?" : settings.enableVoiceChat ? "on" : "off")
            + " (" + (settings == null ? "?" : settings.voiceChatMode.ToString()) + ")"
            + "; lobby recorder " + (lobby ? lobby.IsRecording ? "recording" : "idle" : "none")
            + "; body recorder " + body + "; "
            + $"talking {(client ? client.IsTalking.ToString() : "?")}; key restored {_keyRestored}x, mic stopped {_micStopped}x; "
            + VoiceSmoothing.Report() + "; mic test: " + MicTest.State;
    }

    /// <summary>
    /// These read the game's private recorder and pause manager fields by name, on both the lobby
    /// client and the player's body.
    /// </summary>
    private static readonly AccessTools.FieldRef<ClientInstance, VoiceRecorder> LobbyRecorder =
        AccessTools.FieldRefAccess<ClientInstance, VoiceRecorder>("vstreamRecorder");
    private static readonly AccessTools.FieldRef<ClientInstance, PauseManager> LobbyPause =
        AccessTools.FieldRefAccess<ClientInstance, PauseManager>("pauseManager");
    private static readonly AccessTools.FieldRef<FirstPersonController, VoiceRecorder> BodyRecorder =
        AccessTools.FieldRefAccess<FirstPersonController, VoiceRecorder>("vstreamRecorder");
}
