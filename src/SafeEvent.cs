using System;
using System.Collections.Generic;

namespace OBTAVEL
{
    /// <summary>
    /// A list of handlers where one that throws is logged and the rest still run. A null SafeEvent
    /// on the left of + or - gives a new one, and a handler assigned to it makes a SafeEvent of its
    /// own, so clearing it leaves that handler's other owners alone.
    /// </summary>
    public sealed class SafeEvent<T> where T : Delegate
    {
        private readonly List<T> handlers = new List<T>();

        public static SafeEvent<T> operator +(SafeEvent<T> safe_event, T handler)
        {
            safe_event ??= new SafeEvent<T>();
            if (handler != null)
                safe_event.handlers.Add(handler);
            return safe_event;
        }

        public static SafeEvent<T> operator -(SafeEvent<T> safe_event, T handler)
        {
            safe_event ??= new SafeEvent<T>();
            safe_event.handlers.Remove(handler);
            return safe_event;
        }

        public static implicit operator SafeEvent<T>(T handler)
        {
            return new SafeEvent<T>() + handler;
        }

        public void Invoke(params object[] args)
        {
            Run(handlers.ToArray(), args);
        }

        /// <summary>
        /// Empties the event first, so handlers added while it runs stay for the next time.
        /// </summary>
        public void InvokeAndClear()
        {
            T[] called = handlers.ToArray();
            handlers.Clear();
            Run(called, null);
        }

        private static void Run(T[] called, object[] args)
        {
            foreach (T handler in called)
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (Exception e)
                {
                    Utils.LogException(e.InnerException ?? e, "SafeEvent " + typeof(T).Name);
                }
            }
        }
    }
}
