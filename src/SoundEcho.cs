using UnityEngine;

namespace SoundPropagation;

/// <summary>
/// Reverb on the speaker, set from the space around the sound's source and, to a lesser part, around the listener.
/// A far sound also gets a long, dark tail.
/// </summary>
internal sealed class SoundEcho : MonoBehaviour
{
    public enum Kind { Voice, Loud, Own }

    /// <summary>
    /// Probes come every 0.4 to 0.6 seconds once the jitter below is applied.
    /// </summary>
    private const float ProbeSeconds = 0.5f;
    // Seconds to cover the change: a longer reverb arrives slowly and is watched going up and down, however fast it is measured.
    private const float SmoothSeconds = 0.6f;
    // How much of the reverb comes from the speaker's surroundings, the rest from where the listener stands.
    private const float SpeakerWeight = 0.7f;
    private const float FarDecay = 2.2f;
    // A soft room's walls send back little that is harsh.
    private const float SoftWet = 0.45f;
    private const float SoftDecay = 0.5f;

    private AudioSource _source;
    private AudioReverbFilter _reverb;
    private Kind _kind;
    private float _nextProbe;
    private float _wetTarget, _wet;
    private float _decayTarget = 0.5f, _decay = 0.5f;
    private float _softTarget, _soft;

    // A voice always echoes; other sounds follow their own setting.
    private bool Room => _kind switch
    {
        Kind.Voice => true,
        Kind.Own => Plugin.Settings.EchoOwn.Value,
        _ => Plugin.Settings.EchoLoud.Value,
    };

    // The speaker's room as last measured, as read by other systems.
    public float Enclosure { get; private set; }
    public float RoomSize { get; private set; }
    public float Wet => _wet;
    public float DecaySeconds => _decay;
    // The softness actually heard, after easing: 1 in a soft room, 0 in a hard one.
    public float Softness => _soft;
    // How the listener relates to this source.
    public float Far { get; set; }
    public float FarWet { get; private set; }
    public bool Playing { get; set; }

    private bool _wasPlaying;

    public void Init(AudioSource source, Kind kind)
    {
        _source = source;
        _kind = kind;
        _reverb = gameObject.GetComponent<AudioReverbFilter>();
        // An existing filter is reused, so a second Init does not stack two reverbs.
        if (!_reverb) _reverb = gameObject.AddComponent<AudioReverbFilter>();
        // The User preset makes the filter use the values set here and in Apply. The filter starts
        // off, and Apply turns it on once there is anything to hear.
        _reverb.reverbPreset = AudioReverbPreset.User;
        _reverb.dryLevel = 0;
        _reverb.roomLF = 0;
        _reverb.diffusion = 100;
        _reverb.density = 100;
        _reverb.hfReference = 5000;
        _reverb.enabled = false;
    }

    private void Update()
    {
        if (!_source) return;
        var settings = Plugin.Settings;

        // Measured again when the sound starts playing, and then about every half second while it plays.
        var justStarted = Playing && !_wasPlaying;
        // Stored before the branch, so justStarted holds for a single frame.
        _wasPlaying = Playing;

        if (Room && settings.Echo.Value && Playing)
        {
            if (justStarted || Time.unscaledTime >= _nextProbe)
            {
                // The 20% jitter spreads the probes of sources that started together over
                // different frames.
                _nextProbe = Time.unscaledTime + ProbeSeconds * Random.Range(0.8f, 1.2f);
                Space.Probe(_source.transform.position, out var enclosure, out var size, out var softness);
                Enclosure = enclosure;
                RoomSize = size;
                _softTarget = softness;

                // The blend runs 0 to 1. Below 0.4 there is no room echo, and at 0.95 it is full.
                // With enclosures 0.8 and 0.5 it is 0.71, which gives about 0.6 of the strength.
                var blend = SpeakerWeight * enclosure + 0.3f * SoundRuntime.ListenerEnclosure;
                _wetTarget = settings.EchoStrength.Value
                    * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 0.95f, blend))
                    * Mathf.Lerp(1f, SoftWet, softness);
                // Decay runs from 0.35 s for rooms of 2.5 m or less to 2.4 s at 16 m or more, and
                // a fully soft room halves it.
                _decayTarget = Mathf.Lerp(0.35f, 2.4f, Mathf.InverseLerp(2.5f, 16f, size))
                    * Mathf.Lerp(1f, SoftDecay, softness);
            }
        }
        else _wetTarget = 0f;

        // A new sound jumps straight to its targets. After that the values ease towards them with
        // a 0.6 s time constant, the same at any frame rate (about 0.027 a frame at 60 fps).
        var k = justStarted ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime / SmoothSeconds);
        _wet = Mathf.Lerp(_wet, _wetTarget, k);
        _decay = Mathf.Lerp(_decay, _decayTarget, k);
        _soft = Mathf.Lerp(_soft, _softTarget, k);

        // Without room echo, the tail is dimmed only by the listener's own enclosure, and full
        // enclosure leaves a third of it.
        var earBlend = Room
            ? SpeakerWeight * Enclosure + 0.3f * SoundRuntime.ListenerEnclosure
            : SoundRuntime.ListenerEnclosure;
        FarWet = settings.Far.Value
            ? settings.TailStrength.Value * Far * Mathf.Lerp(1f, 1f / 3f, earBlend)
            : 0f;

        Apply();
    }

    private void Apply()
    {
        var wet = _wet + FarWet;
        // Below 0.01 the filter is off, which also keeps the division by wet below away from zero.
        var on = wet > 0.01f;
        if (_reverb.enabled != on) _reverb.enabled = on;
        if (!on) return;

        var far = FarWet / wet;
        // The level is in millibels, clamped to the filter's range. Wet of 1.5 or more gives about
        // -92, and wet of 0.5 gives about -1046.
        var room = Mathf.Clamp(2000f * Mathf.Log10(Mathf.Min(1.5f, wet) * 0.6f), -10000f, 0f);

        // The more of the reverb is the far tail, the longer its decay, the later and weaker its reflections and the darker its top.
        var decay = Mathf.Lerp(_decay, FarDecay, far);
        // How big the room sounds, 0 a small room, 1 a large hall.
        var size = Mathf.InverseLerp(0.35f, 2.4f, decay);
        // The dry sound drops by up to 400 mB, and only as far as the listener is far and the tail
        // dominates.
        _reverb.dryLevel = -400f * Far * far;
        // A soft room — carpet, cloth — sends back less that is harsh: its top end is cut and dies sooner.
        _reverb.roomHF = Mathf.Lerp(Mathf.Lerp(-500f, -2400f, _soft), -1800f, far);
        _reverb.room = room;
        _reverb.reflectionsLevel = room - Mathf.Lerp(300f, 900f, far);
        _reverb.reverbLevel = room + 200f;
        _reverb.decayTime = decay;
        _reverb.decayHFRatio = Mathf.Lerp(Mathf.Lerp(0.6f, 0.35f, _soft), 0.3f, far);
        _reverb.reflectionsDelay = Mathf.Lerp(Mathf.Lerp(0.005f, 0.04f, size), 0.12f, far);
        _reverb.reverbDelay = Mathf.Lerp(Mathf.Lerp(0.01f, 0.06f, size), 0.1f, far);
    }
}
