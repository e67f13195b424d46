// Stand-in for the Unity engine: Time, advanced by EngineLoop.Frame.
namespace UnityEngine;

public static class Time
{
    // Nothing here scales time, so scaled and unscaled time are the same.
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float unscaledTime => time;
    public static float unscaledDeltaTime => deltaTime;
    public static int frameCount { get; internal set; }
}
