// A stand-in for the Unity engine's settings store, maths, clock and log, which are not rebuilt
// here; Time.Step stands for the engine's frame loop, which the host drives.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Kept in memory for the life of the process.
    /// </summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            return values.TryGetValue(key, out object value) ? (float)value : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            values[key] = value;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            return values.TryGetValue(key, out object value) ? (int)value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            values[key] = value;
        }

        /// <summary>
        /// Nothing is written to disk here.
        /// </summary>
        public static void Save()
        {
        }
    }

    public static class Mathf
    {
        public static float Abs(float value)
        {
            return Math.Abs(value);
        }

        public static float Clamp01(float value)
        {
            return Math.Clamp(value, 0f, 1f);
        }

        /// <summary>
        /// Moves current towards target by at most max_delta, never past it.
        /// </summary>
        public static float MoveTowards(float current, float target, float max_delta)
        {
            if (Math.Abs(target - current) <= max_delta)
                return target;
            return current + Math.Sign(target - current) * max_delta;
        }
    }

    public static class Time
    {
        internal static double now;

        public static float time { get { return (float)now; } }
        public static float unscaledTime { get { return (float)now; } }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get { return deltaTime; } }

        /// <summary>
        /// The engine's frame loop, stepped by the host: the clock moves on by seconds, then every
        /// playing AudioSource, then every coroutine whose wait is over resumes.
        /// </summary>
        public static void Step(float seconds)
        {
            now += seconds;
            deltaTime = seconds;
            AudioSource.Advance(seconds);
            Coroutine.ResumeAll();
        }
    }

    public static class Debug
    {
        public static void Log(string message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
