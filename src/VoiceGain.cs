using UnityEngine;

namespace SoundPropagation;

// Placed next to a voice's AudioSource: scales its audio by Target,
// ramping from the previous gain over each buffer.
internal sealed class VoiceGain : MonoBehaviour
{
    /// <summary>
    /// Written on the main thread and read on the audio thread, hence volatile.
    /// </summary>
    public volatile float Target = 1f;
    private float _gain = 1f;

    private void OnAudioFilterRead(float[] data, int channels) => _gain = Ramp(data, channels, _gain, Target);

    /// <summary>Scales the buffer from gain to target, and returns the gain it ended at.</summary>
    internal static float Ramp(float[] data, int channels, float gain, float target)
    {
        // At a steady gain of 1 the audio passes through untouched.
        if (gain == 1f && target == 1f) return gain;
        int frames = data.Length / channels;
        // Ramping from 1 to 0.5 over 512 frames steps by about -0.00098 per frame and reaches 0.5
        // on the last frame.
        float step = frames > 0 ? (target - gain) / frames : 0f;
        for (int i = 0, k = 0; i < frames; i++)
        {
            gain += step;
            for (int c = 0; c < channels; c++, k++)
                data[k] = Mathf.Clamp(data[k] * gain, -1f, 1f);
        }
        return target;
    }

}
