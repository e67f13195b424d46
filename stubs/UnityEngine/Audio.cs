// Stand-in for the Unity engine: audio sources, clips, filters, the listener's mix and the microphone.
namespace UnityEngine;

public sealed class AudioListener : Behaviour
{
    internal static void MixFrame(float deltaTime) { }
    internal static void ResetMix() { }
}
