using System;
using System.Collections;
using UnityEngine;

namespace OBTAVEL
{
    /// <summary>
    /// Runs coroutines for code that is not a MonoBehaviour, on one of its own made on first use
    /// and kept across scenes.
    /// </summary>
    public static class CoroutineHandler
    {
        private sealed class CoroutineRunner : MonoBehaviour
        {
        }

        private static CoroutineRunner runner;

        public static Coroutine Start(IEnumerator routine)
        {
            if (!runner)
            {
                GameObject holder = new GameObject("CoroutineHandler");
                GameObject.DontDestroyOnLoad(holder);
                runner = holder.AddComponent<CoroutineRunner>();
            }
            return runner.StartCoroutine(routine);
        }

        /// <summary>
        /// Runs the routine to its end, then the action.
        /// </summary>
        public static Coroutine Start(IEnumerator routine, Action action)
        {
            return Start(RunThen(routine, action));
        }

        /// <summary>
        /// Does nothing for null or for a coroutine that has ended.
        /// </summary>
        public static void Stop(Coroutine coroutine)
        {
            if (coroutine != null && runner)
                runner.StopCoroutine(coroutine);
        }

        private static IEnumerator RunThen(IEnumerator routine, Action action)
        {
            yield return routine;
            action();
        }
    }
}
