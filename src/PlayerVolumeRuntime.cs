using System;
using System.Collections.Generic;
using HarmonyLib;
using HeathenEngineering.SteamworksIntegration;
using UnityEngine;

namespace SoundPropagation;

// Finds every remote player's voice sources twice a second and applies
// that player's saved volume to them; with the PlayerVolumes setting
// off, every voice is back at full volume and the sliders are hidden.
internal sealed class PlayerVolumeRuntime : MonoBehaviour
{
    private const float ScanSeconds = 0.5f;
    /// <summary>
    /// Reads the private "vstream" field of a body.
    /// </summary>
    private static readonly AccessTools.FieldRef<FirstPersonController, VoiceStream> BodyStream
        = AccessTools.FieldRefAccess<FirstPersonController, VoiceStream>("vstream");
    private readonly List<Voice> _voices = new();
    /// <summary>
    /// Maps owner ids to client instances so a body's voice is credited to its client.
    /// </summary>
    private readonly Dictionary<int, ClientInstance> _byOwner = new();
    private float _nextScan;
    private static int _voiceCount;
    private static int _inMatchCount;
    private static bool _hasPlayer;

    internal static string State => $"{_voiceCount} voices ({_inMatchCount} in match), fire block {(_hasPlayer ? "has a player" : "no player")}";

    private struct Voice
    {
        public VoiceGain Gain;
        public ClientInstance Speaker;

        // The speaker's own AudioSource, whose mute is followed in a
        // match; null for lobby voices.
        public AudioSource LobbySource;

        // Played from the player's body in a match rather than from
        // their client instance.
        public bool InMatch;
    }

    private void Update()
    {
        if (Time.unscaledTime >= _nextScan)
        {
            // Unscaled time keeps scanning while the time scale is 0.
            _nextScan = Time.unscaledTime + ScanSeconds;
            Scan();
        }

        var enabled = Plugin.Settings.PlayerVolumes.Value;
        foreach (var v in _voices)
        {
            if (v.Gain && v.Speaker)
            {
                // With the setting off, 1 brings every voice back to full volume.
                float volume = enabled ? PlayerVolumes.Get(v.Speaker.PlayerSteamID) : 1f;
                // In a match, muting the speaker's own AudioSource also silences their body voice.
                if (enabled && v.InMatch && v.LobbySource && v.LobbySource.mute) volume = 0f;
                v.Gain.Target = volume;
            }
        }
        PlayerVolumeRow.ShowAll(enabled);
        SliderFireBlock.Tick();
        PlayerVolumes.SaveIfDue();
        if (RmsOn) MeasureRms();
    }

    public static bool RmsOn;
    private static readonly float[] RmsBuffer = new float[1024];
    private static double _rmsSum;
    private static int _rmsFrames;
    private static double _peak;

    public static void ResetRms() { _rmsSum = 0; _rmsFrames = 0; _peak = 0; RmsOn = true; }

    public static string RmsReport()
    {
        return _rmsFrames == 0 ? "no frames yet"
            : $"listener rms {Math.Sqrt(_rmsSum / _rmsFrames):0.00000} peak {_peak:0.0000} over {_rmsFrames} frames";
    }

    private static void MeasureRms()
    {
        double sum = 0;
        for (int ch = 0; ch < 2; ch++)
        {
            AudioListener.GetOutputData(RmsBuffer, ch);
            foreach (var s in RmsBuffer)
            {
                sum += s * s;
                if (Math.Abs(s) > _peak) _peak = Math.Abs(s);
            }
        }
        // This is the mean square over both channels' 1024 samples. The report takes the square
        // root of the mean of these per-frame values.
        _rmsSum += sum / (2 * RmsBuffer.Length);
        _rmsFrames++;
    }

    // Keeps the Tab screen shown while the "volumes tab" debug command
    // asks for it.
    private void LateUpdate()
    {
        if (Time.unscaledTime < PlayerVolumeRows.ShowTabUntil
            && PauseManager.Instance && PauseManager.Instance.tabScreen)
            PauseManager.Instance.tabScreen.SetActive(true);
    }

    // Pending volume changes are saved on quit.
    private void OnApplicationQuit() => PlayerVolumes.SaveNow();

    private void Scan()
    {
        // The list is rebuilt on each scan, so destroyed sources drop out.
        _voices.Clear();
        _byOwner.Clear();

        // The other players' client instances and their voice streams.
        foreach (var client in UnityEngine.Object.FindObjectsOfType<ClientInstance>())
        {
            // The local player's own client is skipped.
            if (!client || client.IsOwner) continue;
            _byOwner[client.OwnerId] = client;
            Add(client.vstream ? client.vstream.outputSource : null, client, false);
        }

        // The players' bodies in a match: the local one for the fire
        // block, the others' voice streams.
        FirstPersonController player = null;
        foreach (var fp in UnityEngine.Object.FindObjectsOfType<FirstPersonController>())
        {
            if (!fp) continue;
            if (fp.IsOwner) player = fp;
            if (fp.IsOwner
                || !_byOwner.TryGetValue(fp.OwnerId, out var speaker)) continue;
            var stream = BodyStream(fp);
            Add(stream ? stream.outputSource : null, speaker, true);
        }
        SliderFireBlock.Player = player;

        _voiceCount = _voices.Count;
        _inMatchCount = 0;
        foreach (var v in _voices) if (v.InMatch) _inMatchCount++;
        _hasPlayer = player;
    }

    private void Add(AudioSource source, ClientInstance speaker, bool inMatch)
    {
        if (!source) return;
        var gain = source.GetComponent<VoiceGain>();
        // There is one VoiceGain per source, and it is reused across scans.
        if (!gain) gain = source.gameObject.AddComponent<VoiceGain>();
        _voices.Add(new Voice { Gain = gain, Speaker = speaker, InMatch = inMatch,
            LobbySource = inMatch ? speaker.GetComponent<AudioSource>() : null });
    }
}
