/*
 * Hands a started AudioSource to the live SoundRuntime, if one exists.
 */
using UnityEngine;

namespace SoundPropagation;

public static class Sounds
{
    public static void Started(AudioSource source)
    {
        if (SoundRuntime.Instance)
        {
            SoundRuntime.Instance.HearNow(source);
        }
    }
}
