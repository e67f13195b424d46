// Stand-in for the Steam voice classes: a voice stream that plays packets and a recorder that sends them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

namespace HeathenEngineering.SteamworksIntegration;

public class VoiceStream : MonoBehaviour
{
    // Lives on this stream's own object, so the mixer runs OnAudioFilterRead below.
    public AudioSource outputSource;
    // Only reported: this stream plays a packet as soon as it comes, so a late packet leaves a gap.
    public float playbackDelay = 0.1f;
    private Queue<float> audioBuffer = new Queue<float>();
    private int sampleRate = 48000;

    private void Start()
    {
        if (!outputSource) outputSource = GetComponent<AudioSource>();
        // A playing source with no clip gives silence, which this stream fills with the queue.
        outputSource.clip = null;
        outputSource.loop = true;
        if (!outputSource.isPlaying) outputSource.Play();
    }

    // A packet is 16-bit little-endian mono PCM at sampleRate.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayVoiceData(byte[] data)
    {
        for (var i = 0; i + 1 < data.Length; i += 2)
            audioBuffer.Enqueue((short)(data[i] | data[i + 1] << 8) / 32768f);
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        for (var i = 0; i < data.Length; i += channels)
        {
            var sample = audioBuffer.Count > 0 ? audioBuffer.Dequeue() : 0f;
            for (var channel = 0; channel < channels; channel++) data[i + channel] = sample;
        }
    }
}

public class VoiceStreamEvent : UnityEvent<byte[]> { }

public class VoiceRecorder : MonoBehaviour
{
    private const int SampleRate = 48000;

    public float bufferLength = 0.1f;
    public VoiceStreamEvent evtVoiceStream = new VoiceStreamEvent();
    public bool IsRecording { get; set; }
    private float _sinceSent;

    // While recording, a packet every bufferLength seconds. The stand-in has no voice capture,
    // so the packets are silence; they show that the recorder is on and where it sends.
    private void Update()
    {
        if (!IsRecording)
        {
            _sinceSent = 0f;
            return;
        }
        _sinceSent += Time.unscaledDeltaTime;
        if (_sinceSent < bufferLength) return;
        _sinceSent -= bufferLength;
        evtVoiceStream.Invoke(new byte[2 * Mathf.RoundToInt(bufferLength * SampleRate)]);
    }
}
