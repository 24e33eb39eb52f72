// The engine's plain stand-in: UnityEvent and UnityEvent<T...>; listeners added at run time are really invoked, in the order added.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract class UnityEventBase
    {
        // Listeners added at run time belong to this event object alone: they are kept outside its fields, so a
        // copy made by Instantiate starts without them, as in the engine.
        private static readonly ConditionalWeakTable<UnityEventBase, List<Delegate>> RuntimeListeners = new ConditionalWeakTable<UnityEventBase, List<Delegate>>();

        private List<Delegate> Listeners => RuntimeListeners.GetValue(this, _ => new List<Delegate>());

        internal void AddDelegate(Delegate listener)
        {
            if (listener == null)
            {
                return;
            }
            Listeners.Add(listener);
        }

        internal void RemoveDelegate(Delegate listener)
        {
            if (listener == null)
            {
                return;
            }
            List<Delegate> listeners = Listeners;
            int index = listeners.FindIndex(existing => existing.Equals(listener));
            if (index >= 0)
            {
                listeners.RemoveAt(index);
            }
        }

        internal Delegate[] Snapshot() => Listeners.ToArray();

        public void RemoveAllListeners()
        {
            Listeners.Clear();
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddDelegate(call);

        public void RemoveListener(UnityAction call) => RemoveDelegate(call);

        /// <summary>
        /// Invoke calls only the listeners added with AddListener, in the order they were added;
        /// Unity's UnityEvent.Invoke also calls the persistent listeners set up in the Inspector,
        /// which this stub never holds.
        /// </summary>
        public void Invoke()
        {
            foreach (Delegate listener in Snapshot())
            {
                ((UnityAction)listener)();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);

        public void RemoveListener(UnityAction<T0> call) => RemoveDelegate(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate listener in Snapshot())
            {
                ((UnityAction<T0>)listener)(arg0);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => AddDelegate(call);

        public void RemoveListener(UnityAction<T0, T1> call) => RemoveDelegate(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate listener in Snapshot())
            {
                ((UnityAction<T0, T1>)listener)(arg0, arg1);
            }
        }
    }
}
