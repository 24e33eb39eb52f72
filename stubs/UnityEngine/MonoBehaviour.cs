// The engine's plain stand-in: MonoBehaviour, a script component whose lifecycle methods, invokes and coroutines the frame loop runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool _awakened;
        internal bool _switchedOn;
        internal bool _started;
        internal bool _startPending;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();
        internal readonly List<InvokeEntry> _invokes = new List<InvokeEntry>();

        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (_destroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            _coroutines.Add(coroutine);
            EngineStandIn.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                return;
            }
            foreach (Coroutine coroutine in _coroutines.ToArray())
            {
                if (coroutine.StartedWith(routine))
                {
                    coroutine.Stop();
                }
            }
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine._owner, this))
            {
                routine.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in _coroutines.ToArray())
            {
                coroutine.Stop();
            }
        }

        public void Invoke(string methodName, float time)
        {
            _invokes.Add(new InvokeEntry(methodName, Time.time + Math.Max(0f, time), -1f));
            EngineStandIn.NoteInvoker(this);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 0.00001f && repeatRate != 0f)
            {
                throw new UnityException("Invoke repeat rate has to be larger than 0.00001F)");
            }
            _invokes.Add(new InvokeEntry(methodName, Time.time + Math.Max(0f, time), repeatRate));
            EngineStandIn.NoteInvoker(this);
        }

        public void CancelInvoke() => _invokes.Clear();

        public void CancelInvoke(string methodName) => _invokes.RemoveAll(entry => entry.MethodName == methodName);

        public bool IsInvoking() => _invokes.Count > 0;

        public bool IsInvoking(string methodName) => _invokes.Exists(entry => entry.MethodName == methodName);

        internal sealed class InvokeEntry
        {
            public InvokeEntry(string methodName, float dueTime, float repeatRate)
            {
                MethodName = methodName;
                DueTime = dueTime;
                RepeatRate = repeatRate;
            }

            public string MethodName { get; }

            public float DueTime { get; set; }

            public float RepeatRate { get; }
        }
    }

    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo FindMethod(Type type, string name)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((type, name), out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo found = null;
                for (Type current = type; current != null && current != typeof(MonoBehaviour) && current != typeof(object); current = current.BaseType)
                {
                    foreach (MethodInfo method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.Name == name && !method.IsGenericMethodDefinition && method.GetParameters().Length <= 1)
                        {
                            if (found == null || method.GetParameters().Length == 0)
                            {
                                found = method;
                            }
                        }
                    }
                    if (found != null)
                    {
                        break;
                    }
                }
                Methods[(type, name)] = found;
                return found;
            }
        }

        public static bool Call(MonoBehaviour behaviour, string name)
        {
            MethodInfo method = FindMethod(behaviour.GetType(), name);
            if (method == null || method.GetParameters().Length != 0)
            {
                return false;
            }
            try
            {
                object result = method.Invoke(behaviour, null);
                // An IEnumerator returned from Awake or OnEnable is also run as a coroutine here,
                // while Unity runs only Start as a coroutine and reports an error for Awake.
                if (result is IEnumerator routine && (name == "Start" || name == "Awake" || name == "OnEnable"))
                {
                    if (behaviour.gameObject != null && behaviour.gameObject.activeInHierarchy && !behaviour._destroyed)
                    {
                        behaviour.StartCoroutine(routine);
                    }
                }
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception, behaviour);
            }
            catch (Exception exception) when (exception is ArgumentException || exception is MemberAccessException || exception is InvalidOperationException)
            {
                Debug.LogException(exception, behaviour);
            }
            return true;
        }

        public static bool Has(Type type, string name)
        {
            MethodInfo method = FindMethod(type, name);
            return method != null && method.GetParameters().Length == 0;
        }
    }
}
