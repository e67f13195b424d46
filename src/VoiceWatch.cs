using HeathenEngineering.SteamworksIntegration;
using UnityEngine;

namespace SoundPropagation;

/// <summary>Sits on a player's body voice stream and hands its speech off when it goes away.</summary>
internal sealed class VoiceWatch : MonoBehaviour
{
    public FirstPersonController Body;

    /// <summary>
    /// OnDisable runs when the body stream is disabled or destroyed, while its queue still holds
    /// unplayed speech. Exceptions are caught so a failed hand-off only logs a warning.
    /// </summary>
    private void OnDisable()
    {
        try
        {
            VoiceSmoothing.BodyGoing(Body, GetComponent<VoiceStream>());
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Voice smoothing: hand-off failed: " + e.Message);
        }
    }
}
