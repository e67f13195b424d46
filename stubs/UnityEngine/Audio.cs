// Stand-in for the Unity engine: audio sources, clips, curves, filters, the listener's mix and the microphone.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public enum AudioReverbPreset { Off, User }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public sealed class AnimationCurve
    {
        private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => (Keyframe[])_keys.Clone();
            set { _keys = (Keyframe[])value.Clone(); Sort(); }
        }

        // Returns the key's index after the keys are put back in time order, as the engine does.
        public int MoveKey(int index, Keyframe key)
        {
            _keys[index] = key;
            Sort();
            return Array.IndexOf(_keys, key);
        }

        // Linear between keys and flat beyond the ends (the engine's curves are smooth, but the
        // plug-in's curves are flat or two-key, where the two agree).
        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Length; i++)
            {
                var a = _keys[i - 1];
                var b = _keys[i];
                if (time <= b.time) return b.time > a.time ? a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time) : b.value;
            }
            return _keys[_keys.Length - 1].value;
        }

        private void Sort() => Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
    }

    public sealed class AudioClip : Object
    {
        // Interleaved by channel; the microphone writes into it directly.
        internal float[] data;

        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels] };
        }

        // Both copies wrap round the end of the clip, so a looping recording reads as a ring.
        public bool SetData(float[] values, int offsetSamples)
        {
            for (int i = 0; i < values.Length; i++) data[(offsetSamples * channels + i) % data.Length] = values[i];
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            for (int i = 0; i < values.Length; i++) values[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }
    }

    // The filters keep what the code writes; the stand-in's mix does not render them.
    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float highpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
        public float dryLevel { get; set; }
        public float room { get; set; }
        public float roomHF { get; set; }
        public float roomLF { get; set; }
        public float decayTime { get; set; } = 1f;
        public float decayHFRatio { get; set; } = 0.5f;
        public float reflectionsLevel { get; set; } = -10000f;
        public float reflectionsDelay { get; set; }
        public float reverbLevel { get; set; }
        public float reverbDelay { get; set; } = 0.04f;
        public float hfReference { get; set; } = 5000f;
        public float diffusion { get; set; } = 100f;
        public float density { get; set; } = 100f;
    }

    public sealed class AudioSource : Behaviour
    {
        private static readonly Dictionary<Type, MethodInfo> Filters = new Dictionary<Type, MethodInfo>();

        // One curve per AudioSourceCurveType; replaced, never changed in place, because
        // Instantiate copies the array reference.
        private AnimationCurve[] _curves =
        {
            new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)), new AnimationCurve(new Keyframe(0f, 0f)),
            new AnimationCurve(new Keyframe(0f, 1f)), new AnimationCurve(new Keyframe(0f, 0f)),
        };
        private bool _started;
        private bool _paused;
        private double _position;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public bool bypassReverbZones { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => _started && !_paused && isActiveAndEnabled;

        public int timeSamples
        {
            get => (int)_position;
            set => _position = value;
        }

        // A stopped source starts at timeSamples (MicTest sets it first); a started one starts over.
        public void Play()
        {
            if (_started) _position = 0;
            _started = true;
            _paused = false;
        }

        public void Stop()
        {
            _started = false;
            _paused = false;
            _position = 0;
        }

        public void Pause() => _paused = _started;

        public void UnPause() => _paused = false;

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => new AnimationCurve(_curves[(int)type].keys);

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            _curves = (AnimationCurve[])_curves.Clone();
            _curves[(int)type] = new AnimationCurve(curve.keys);
        }

        private void OnEnable()
        {
            if (playOnAwake && clip != null && !_started) Play();
        }

        // Adds this source's next frames (stereo) to the mix as the listener hears them.
        internal void MixInto(float[] mix, int frames, AudioListener listener)
        {
            var data = new float[frames * 2];
            if (clip != null) Read(data, frames);
            foreach (var behaviour in GetComponents<MonoBehaviour>())
            {
                if (!behaviour.enabled) continue;
                var filter = Filter(behaviour.GetType());
                filter?.Invoke(behaviour, new object[] { data, 2 });
            }
            if (mute || listener == null) return;
            float distance = Vector3.Distance(transform.position, listener.transform.position);
            float blend = Mathf.Clamp01(spatialBlend);
            float gain = Mathf.Clamp01(volume) * (1f - blend + blend * Rolloff(distance));
            for (int i = 0; i < data.Length; i++) mix[i] += data[i] * gain;
        }

        // Steps through the clip at its own rate against the mix rate; every clip here is mono, sent to both channels.
        private void Read(float[] data, int frames)
        {
            double step = clip.frequency / (double)AudioListener.Rate;
            for (int i = 0; i < frames; i++)
            {
                if (_position >= clip.samples)
                {
                    if (!loop) break;
                    _position %= clip.samples;
                }
                data[2 * i] = data[2 * i + 1] = clip.data[(int)_position];
                _position += step;
            }
            if (!loop && _position >= clip.samples) Stop();
        }

        // Only the game's logarithmic and the plug-in's custom rolloff are set here.
        private float Rolloff(float distance) => rolloffMode == AudioRolloffMode.Custom
            ? _curves[(int)AudioSourceCurveType.CustomRolloff].Evaluate(distance / maxDistance)
            : minDistance / Mathf.Clamp(distance, minDistance, maxDistance);

        // The engine finds OnAudioFilterRead on any behaviour, private ones included.
        private static MethodInfo Filter(Type type)
        {
            if (Filters.TryGetValue(type, out var found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod("OnAudioFilterRead", flags, null, new[] { typeof(float[]), typeof(int) }, null);
            return Filters[type] = found;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        internal const int Rate = 48000;
        private const int RingFrames = 8192;
        private static readonly float[] Ring = new float[RingFrames * 2];
        private static int _write;

        // Copies the newest samples.Length samples of one channel of what the listener heard.
        public static void GetOutputData(float[] samples, int channel)
        {
            for (int i = 0; i < samples.Length; i++)
            {
                int back = samples.Length - i;
                samples[i] = back > RingFrames ? 0f : Ring[(_write - back + RingFrames) % RingFrames * 2 + channel];
            }
        }

        // Run by the frame loop after the frame's updates.
        internal static void MixFrame(float deltaTime)
        {
            Microphone.Record(deltaTime);
            int frames = Mathf.RoundToInt(deltaTime * Rate);
            if (frames <= 0) return;
            AudioListener listener = null;
            foreach (var candidate in FindObjectsOfType<AudioListener>())
            {
                if (candidate.isActiveAndEnabled) { listener = candidate; break; }
            }
            var mix = new float[frames * 2];
            foreach (var source in FindObjectsOfType<AudioSource>())
            {
                if (source.isPlaying) source.MixInto(mix, frames, listener);
            }
            for (int i = 0; i < frames; i++)
            {
                Ring[_write * 2] = mix[2 * i];
                Ring[_write * 2 + 1] = mix[2 * i + 1];
                _write = (_write + 1) % RingFrames;
            }
        }
    }

    public static class Microphone
    {
        private const string Device = "Stand-in microphone";
        private const float ToneHz = 440f;
        private static float? _level = 0f;
        private static AudioClip _clip;
        private static int _position;
        private static long _written;
        private static double _carry;

        public static string[] devices => _level == null ? new string[0] : new[] { Device };

        // Stand-in only: the host says what the microphone hears, a tone of this amplitude, or
        // null for no microphone at all (which ends a recording).
        public static void SetSignal(float? level)
        {
            _level = level;
            if (level == null) End(null);
        }

        // A null device name is the default (the only) microphone.
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (_level == null || (deviceName != null && deviceName != Device)) return null;
            _clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            _position = 0;
            _written = 0;
            _carry = 0;
            return _clip;
        }

        public static void End(string deviceName) => _clip = null;

        public static int GetPosition(string deviceName) => _clip != null ? _position : 0;

        // Writes the samples that arrived during the frame.
        internal static void Record(float deltaTime)
        {
            if (_clip == null) return;
            double exact = deltaTime * _clip.frequency + _carry;
            int count = (int)exact;
            _carry = exact - count;
            for (int i = 0; i < count; i++)
            {
                _clip.data[_position] = _level.Value * (float)Math.Sin(2 * Math.PI * ToneHz * _written++ / _clip.frequency);
                // The plug-in only records looping, round the clip as a ring.
                if (++_position == _clip.samples) _position = 0;
            }
        }
    }
}
