// Stand-in for the engine's Time, AudioSettings and Debug, written from the mod's calls.
// Frames.Step moves the clocks.
using System;

namespace UnityEngine
{
    public class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public sealed class AudioSettings
    {
        public static double dspTime { get; internal set; }
    }

    public class Debug
    {
        public static void LogWarning(object message) { Console.Error.WriteLine(message); }
    }
}
