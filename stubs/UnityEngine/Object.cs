// A stand-in for the Unity engine, which is not rebuilt here: objects, components and the
// coroutines that MonoBehaviours run, with only the members that the audio module and its host use.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// There are no scenes here, so every object already outlives a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Marks the object destroyed, and a GameObject's components with it.
        /// </summary>
        public static void Destroy(Object target)
        {
            target.destroyed = true;
            if (target is GameObject game_object)
                foreach (Component component in game_object.components)
                    component.destroyed = true;
        }

        /// <summary>
        /// False for null and for a destroyed object, as Unity's objects test.
        /// </summary>
        public static implicit operator bool(Object target) { return target is not null && !target.destroyed; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Adds the component and, as Unity does, calls its Awake at once.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.name = name;
            component.gameObject = this;
            components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Runs the routine up to its first yield at once; Time.Step resumes it from then on.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            coroutine.Resume();
            if (!coroutine.done)
                Coroutine.running.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            coroutine.done = true;
        }
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        private readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        private double resume_time;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            routines.Push(routine);
        }

        /// <summary>
        /// Moves the innermost routine on: a yielded IEnumerator runs nested until its MoveNext
        /// returns false, a WaitForSeconds sets when to resume, anything else waits one frame.
        /// </summary>
        internal void Resume()
        {
            while (!done)
            {
                IEnumerator routine = routines.Peek();
                if (!routine.MoveNext())
                {
                    routines.Pop();
                    done |= routines.Count == 0;
                    continue;
                }
                if (done)
                    return;
                if (routine.Current is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }
                resume_time = routine.Current is WaitForSeconds wait ? Time.now + wait.seconds : 0d;
                return;
            }
        }

        internal static void ResumeAll()
        {
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (!coroutine.done && coroutine.resume_time <= Time.now + 1e-6)
                    coroutine.Resume();
            }
            running.RemoveAll(coroutine => coroutine.done);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>
    /// No time scale is kept here, so real time and game time run together.
    /// </summary>
    public sealed class WaitForSecondsRealtime : WaitForSeconds
    {
        public WaitForSecondsRealtime(float seconds) : base(seconds)
        {
        }
    }
}
