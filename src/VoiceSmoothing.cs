/*
 * Smooths remote players' voice playback by working directly on VoiceStream's private sample
 * queue. Apply adds Rebuffer as a prefix on VoiceStream.PlayVoiceData and BodyStarted as a postfix
 * on FirstPersonController.OnStartClient. BodyStarted attaches a VoiceWatch to each remote body's
 * stream, and when that stream is disabled the watch calls BodyGoing. BodyGoing moves the queued
 * samples to the same player's lobby stream and can start a VoiceFade there. Tone and Report serve
 * the debug command, and Report prints the counters that the other methods update.
 */
using System.Collections.Generic;
using HarmonyLib;
using HeathenEngineering.SteamworksIntegration;
using UnityEngine;

namespace SoundPropagation;

/// <summary>
/// Smoother voice playback: a voice stream that ran dry gets a little silence queued
/// before the next packet, and when a player's body goes away its unplayed speech is
/// handed to the player's lobby stream, which can fade in from the body's heard volume.
/// </summary>
internal static class VoiceSmoothing
{
    private static int _rebuffered;
    private static int _handedOff;
    private static int _faded;
    /// <summary>
    /// Length in seconds of the most recent hand-off, shown by Report.
    /// </summary>
    private static float _lastHandOffSeconds;

    public static void Apply(Harmony harmony)
    {
        var play = AccessTools.DeclaredMethod(typeof(VoiceStream), "PlayVoiceData");
        var start = AccessTools.DeclaredMethod(typeof(FirstPersonController), "OnStartClient");
        // Both methods must be found, or neither is patched.
        if (play == null || start == null)
        {
            Plugin.Log.LogWarning($"Voice smoothing: methods not found (VoiceStream.PlayVoiceData {play != null}, FirstPersonController.OnStartClient {start != null})");
            return;
        }
        harmony.Patch(play, prefix: new HarmonyMethod(typeof(VoiceSmoothing), nameof(Rebuffer)));
        harmony.Patch(start, postfix: new HarmonyMethod(typeof(VoiceSmoothing), nameof(BodyStarted)));
    }

    private static void BodyStarted(FirstPersonController __instance)
    {
        // Bodies the local player owns are skipped, so only remote players' bodies are watched.
        if (!__instance || __instance.IsOwner)
        {
            return;
        }
        var stream = BodyStream(__instance);
        // An existing VoiceWatch stops a second one being added if OnStartClient runs again.
        if (!stream || stream.GetComponent<VoiceWatch>())
        {
            return;
        }
        stream.gameObject.AddComponent<VoiceWatch>().Body = __instance;
    }

    /// <summary>
    /// Runs before every PlayVoiceData but acts only when the queue is empty, that is when playback
    /// has run dry.
    /// </summary>
    private static void Rebuffer(VoiceStream __instance)
    {
        var ms = Plugin.Settings.VoiceRebufferMs.Value;
        if (ms <= 0f || !__instance)
        {
            return;
        }
        var buffer = Buffer(__instance);
        var rate = Rate(__instance);
        if (buffer == null || rate <= 0 || buffer.Count > 0)
        {
            return;
        }
        // Capped at 500 ms. At 48000 Hz, 60 ms gives 2880 zero samples, and 800 ms is cut to
        // 24000.
        var silence = Mathf.RoundToInt(rate * Mathf.Min(ms, 500f) / 1000f);
        for (var i = 0; i < silence; i++)
        {
            buffer.Enqueue(0f);
        }
        _rebuffered++;
    }

    internal static void BodyGoing(FirstPersonController player, VoiceStream body)
    {
        var settings = Plugin.Settings;
        // && binds tighter than ||, so besides missing objects, it returns only when keeping
        // speech is off and the fade time is not positive.
        if (!player || !body || !settings.VoiceKeepSpeechOnDeath.Value && settings.VoiceDeathFadeSeconds.Value <= 0f)
        {
            return;
        }
        ClientInstance client = null;
        // Finds the player's lobby client by matching owner id.
        foreach (var candidate in Object.FindObjectsOfType<ClientInstance>())
        {
            if (candidate && candidate.OwnerId == player.OwnerId)
            {
                client = candidate;
                break;
            }
        }
        var lobby = client ? client.vstream : null;
        // The lobby stream must exist, have an output source and differ from the body stream.
        if (!lobby || !lobby.outputSource || lobby == body)
        {
            return;
        }
        var from = Buffer(body);
        var to = Buffer(lobby);
        // A queue that holds only silence, such as Rebuffer's zeros, is not handed off.
        var speaking = from != null && HasSound(from);
        // Read from the body's output source before any samples are moved.
        var heard = SoundRuntime.HeardVolume(body.outputSource);
        // Samples are moved unchanged, so both streams must run at the same positive rate. The
        // count is taken before the queue is drained.
        if (settings.VoiceKeepSpeechOnDeath.Value && speaking && to != null
            && Rate(body) == Rate(lobby) && Rate(body) > 0)
        {
            var count = from.Count;
            while (from.Count > 0)
            {
                to.Enqueue(from.Dequeue());
            }
            _handedOff++;
            // For example, 24000 samples at 48000 Hz record 0.5 s.
            _lastHandOffSeconds = (float)count / Rate(body);
        }
        // Fades in only when the body was heard at between 0 and 0.95. A body heard close to full
        // volume gets no fade.
        if (settings.VoiceDeathFadeSeconds.Value > 0f && heard >= 0f && heard < 0.95f)
        {
            // An existing VoiceFade on the lobby output is reused.
            var fade = lobby.outputSource.GetComponent<VoiceFade>();
            if (!fade)
            {
                fade = lobby.outputSource.gameObject.AddComponent<VoiceFade>();
            }
            fade.Begin(heard, settings.VoiceDeathFadeSeconds.Value);
            _faded++;
        }
    }

    private static bool HasSound(Queue<float> queue)
    {
        foreach (var sample in queue)
        {
            if (sample > 0.0001f || sample < -0.0001f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Queues a 440 Hz tone on other players' voice streams.</summary>
    public static string Tone(float seconds)
    {
        // Remote body streams are tried first; lobby streams are tried only if no body stream took
        // the tone.
        var pushed = 0;
        foreach (var player in Object.FindObjectsOfType<FirstPersonController>())
        {
            if (player && !player.IsOwner && Push(BodyStream(player), seconds))
            {
                pushed++;
            }
        }
        if (pushed == 0)
        {
            foreach (var client in Object.FindObjectsOfType<ClientInstance>())
            {
                if (client && !client.IsOwner && Push(client.vstream, seconds))
                {
                    pushed++;
                }
            }
        }
        if (pushed != 0)
        {
            return $"ok {seconds:0.0} s tone queued on {pushed} voice stream(s)";
        }
        return "error: no other player's voice stream to play a tone on";
    }

    private static bool Push(VoiceStream stream, float seconds)
    {
        if (!stream)
        {
            return false;
        }
        var buffer = Buffer(stream);
        var rate = Rate(stream);
        if (buffer == null || rate <= 0)
        {
            return false;
        }
        // For example, 3 s at 48000 Hz is 144000 samples. The factor 2764.6016 is 2π·440, which
        // gives a 440 Hz sine at amplitude 0.5.
        var samples = Mathf.RoundToInt(seconds * rate);
        for (var i = 0; i < samples; i++)
        {
            buffer.Enqueue(0.5f * Mathf.Sin(2764.6016f * i / rate));
        }
        return true;
    }

    public static string Report()
    {
        var settings = Plugin.Settings;
        var streams = "";
        foreach (var stream in Object.FindObjectsOfType<VoiceStream>())
        {
            var buffer = Buffer(stream);
            var rate = Rate(stream);
            // Queue time is whole milliseconds by integer division: 4800 samples at 48000 Hz shows
            // as 100 ms.
            streams += $"; {stream.gameObject.name}: {(buffer == null ? 0 : buffer.Count)} queued " +
                       $"({(rate > 0 && buffer != null ? buffer.Count * 1000 / rate : 0)} ms) at {rate} Hz, delay {stream.playbackDelay:0.00} s";
        }
        foreach (var recorder in Object.FindObjectsOfType<VoiceRecorder>())
        {
            streams += $"; recorder {recorder.gameObject.name}: packet every {recorder.bufferLength:0.00} s";
        }
        return $"smoothing: rebuffer {settings.VoiceRebufferMs.Value:0} ms ({_rebuffered}x), keep speech {settings.VoiceKeepSpeechOnDeath.Value} ({_handedOff}x, last {_lastHandOffSeconds * 1000f:0} ms), "
               + $"death fade {settings.VoiceDeathFadeSeconds.Value:0.0} s ({_faded}x)" + streams;
    }

    /// <summary>
    /// These read VoiceStream's private sample queue and sample rate, and the body's stream, by
    /// field name.
    /// </summary>
    private static readonly AccessTools.FieldRef<VoiceStream, Queue<float>> Buffer =
        AccessTools.FieldRefAccess<VoiceStream, Queue<float>>("audioBuffer");
    private static readonly AccessTools.FieldRef<VoiceStream, int> Rate =
        AccessTools.FieldRefAccess<VoiceStream, int>("sampleRate");
    private static readonly AccessTools.FieldRef<FirstPersonController, VoiceStream> BodyStream =
        AccessTools.FieldRefAccess<FirstPersonController, VoiceStream>("vstream");
}
