// Stand-in for UnityEngine.Time: the clocks only move when the host calls HostLoop.Step. Not the real
// engine.
namespace UnityEngine;

public static class Time
{
    public static float time { get; internal set; }

    public static float deltaTime { get; internal set; }

    public static float unscaledTime { get; internal set; }

    public static float realtimeSinceStartup { get; internal set; }

    public static int frameCount { get; internal set; }
}
