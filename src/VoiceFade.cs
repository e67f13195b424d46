using UnityEngine;

namespace SoundPropagation;

// Placed next to a lobby voice's AudioSource when the player's body goes: raises its audio
// from the level the body was heard at to full, instead of jumping there at once.
internal sealed class VoiceFade : MonoBehaviour
{
    /// <summary>
    /// Written on the main thread and read on the audio thread, hence volatile.
    /// </summary>
    private volatile float _target = 1f;
    private float _gain = 1f;
    private float _from = 1f;
    private float _start;
    private float _seconds;

    public void Begin(float from, float seconds)
    {
        _from = Mathf.Clamp01(from);
        _start = Time.unscaledTime;
        _seconds = seconds;
        // The gain starts there too, so the first buffer does not ramp down from full volume.
        _gain = _target = _from;
    }

    private void Update()
    {
        // Unscaled time, so a paused game still finishes the fade on time. Lerp clamps, so the
        // target stays at 1 once the seconds have passed.
        _target = _seconds > 0f ? Mathf.Lerp(_from, 1f, (Time.unscaledTime - _start) / _seconds) : 1f;
    }

    // Ramps as VoiceGain does, and passes the audio through untouched once the fade is done.
    private void OnAudioFilterRead(float[] data, int channels) => _gain = VoiceGain.Ramp(data, channels, _gain, _target);
}
