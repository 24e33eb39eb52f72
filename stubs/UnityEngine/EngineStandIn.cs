// The engine's plain stand-in: EngineStandIn, the frame loop that the host and tests drive, and the bookkeeping of every live object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class EngineStandIn
    {
        private static readonly List<GameObject> GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<WeakReference<Object>> Assets = new List<WeakReference<Object>>();
        private static readonly List<Object> PendingDestroys = new List<Object>();
        private static readonly List<(Object Target, float DueTime)> TimedDestroys = new List<(Object, float)>();
        private static readonly HashSet<MonoBehaviour> Invokers = new HashSet<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static int _assetsAtLastCompaction;
        private static string _gameFolder;
        private static bool _inFrame;

        /// <summary>Raised at the end of every frame, after destroys (for the host).</summary>
        public static event Action FrameEnded;

        /// <summary>The folder of the game; Application.dataPath, persistentDataPath and streamingAssetsPath lie inside it.</summary>
        public static string GameFolder
        {
            get => _gameFolder ??= Path.Combine(Path.GetTempPath(), "EngineStandIn");
            set => _gameFolder = value;
        }

        /// <summary>What SystemInfo.graphicsDeviceType answers: a real device (Vulkan) by default, as for a game client;
        /// GraphicsDeviceType.Null for a headless run (dedicated server), which makes Jotunn and src build no windows.</summary>
        public static UnityEngine.Rendering.GraphicsDeviceType GraphicsDeviceType { get; set; } = DefaultGraphicsDevice();

        private static UnityEngine.Rendering.GraphicsDeviceType DefaultGraphicsDevice()
        {
            return UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        }

        public static void Press(KeyCode key) => Input.Press(key);

        public static void Release(KeyCode key) => Input.Release(key);

        /// <summary>Presses the key for the next frame and releases it at the end of that frame.</summary>
        public static void Tap(KeyCode key) => Input.Tap(key);

        public static void SetAxis(string axisName, float value) => Input.SetAxis(axisName, value);

        /// <summary>Adds characters to Input.inputString for the next frame.</summary>
        public static void Type(string text) => Input.AddInputString(text);

        public static void RunFrames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++)
            {
                RunFrame(deltaTime);
            }
        }

        /// <summary>
        /// Game time moves only by the deltaTime passed in, not by the wall clock as in Unity, so
        /// the caller sets how much time each frame covers.
        /// </summary>
        public static void RunFrame(float deltaTime = 0.02f)
        {
            if (_inFrame)
            {
                return;
            }
            _inFrame = true;
            try
            {
                Time.Advance(deltaTime);
                Input.BeginFrame();
                RunStarts();

                if (Time.timeAsDouble - Time.fixedTimeAsDouble > Time.maximumDeltaTime + Time.fixedDeltaTime)
                {
                    Time.SkipFixedTimeTo(Time.timeAsDouble - Time.maximumDeltaTime);
                }
                while (Time.fixedTimeAsDouble + Time.fixedDeltaTime <= Time.timeAsDouble + 0.00001d)
                {
                    Time.BeginFixedStep();
                    foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                    {
                        if (behaviour._switchedOn && behaviour._started && !behaviour._destroyed)
                        {
                            Lifecycle.Call(behaviour, "FixedUpdate");
                        }
                    }
                    RunCoroutines(WaitPhase.FixedUpdate);
                    Time.EndFixedStep();
                }

                foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                {
                    if (behaviour._switchedOn && behaviour._started && !behaviour._destroyed)
                    {
                        Lifecycle.Call(behaviour, "Update");
                    }
                }
                RunInvokes();
                RunCoroutines(WaitPhase.Update);
                RunStarts();
                foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                {
                    if (behaviour._switchedOn && behaviour._started && !behaviour._destroyed)
                    {
                        Lifecycle.Call(behaviour, "LateUpdate");
                    }
                }
                // OnGUI runs at most once per behaviour per frame here, unlike Unity, which calls
                // it several times a frame: for layout, for repaint and for each input event.
                foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                {
                    if (behaviour._switchedOn && behaviour._started && !behaviour._destroyed && Lifecycle.Has(behaviour.GetType(), "OnGUI"))
                    {
                        Lifecycle.Call(behaviour, "OnGUI");
                    }
                }
                RunDestroys();
                RunCoroutines(WaitPhase.EndOfFrame);
                RunDestroys();
                Compact();
                Input.EndFrame();
            }
            finally
            {
                _inFrame = false;
            }
            FrameEnded?.Invoke();
        }

        /// <summary>Destroys every object and resets Time, Input and PlayerPrefs (for tests).</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in GameObjects.ToArray())
            {
                if (!gameObject._destroyed && ReferenceEquals(gameObject.transform.parent, null))
                {
                    DestroyNow(gameObject);
                }
            }
            foreach (WeakReference<Object> reference in AssetsSnapshot())
            {
                if (reference.TryGetTarget(out Object asset) && !asset._destroyed)
                {
                    DestroyNow(asset);
                }
            }
            GameObjects.Clear();
            Behaviours.Clear();
            lock (Assets)
            {
                Assets.Clear();
            }
            PendingDestroys.Clear();
            TimedDestroys.Clear();
            Invokers.Clear();
            Coroutines.Clear();
            Time.Reset();
            Input.Reset();
            PlayerPrefs.DeleteAll();
            AssetBundle.ResetAll();
            Screen.Reset();
            Application.Reset();
            NonCoreState.Reset();
            GraphicsDeviceType = DefaultGraphicsDevice();
            Random.InitState(Environment.TickCount);
            _inFrame = false;
        }

        /// <summary>Raises OnApplicationQuit on every live behaviour (for the host when it stops).</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (!behaviour._destroyed && behaviour._awakened)
                {
                    Lifecycle.Call(behaviour, "OnApplicationQuit");
                }
            }
            Application.RaiseQuitting();
        }

        internal static IEnumerable<GameObject> LiveGameObjects() => GameObjects.Where(gameObject => !gameObject._destroyed && !gameObject.IsInAsset).ToArray();

        /// <summary>Makes a root GameObject an asset (like a prefab loaded from a bundle): its scripts get no Awake and no updates, and the scene's finders skip it. Instantiate copies are ordinary scene objects.</summary>
        public static void MarkAsAsset(GameObject gameObject)
        {
            gameObject._isAsset = true;
        }

        internal static int RootIndexOf(Transform transform)
        {
            int index = 0;
            foreach (GameObject gameObject in GameObjects)
            {
                if (gameObject._destroyed || !ReferenceEquals(gameObject.transform.parent, null))
                {
                    continue;
                }
                if (ReferenceEquals(gameObject.transform, transform))
                {
                    return index;
                }
                index++;
            }
            return 0;
        }

        internal static void RegisterObject(Object engineObject)
        {
            if (engineObject is GameObject || engineObject is Component)
            {
                return;
            }
            lock (Assets)
            {
                // Only a weak reference is kept. An asset such as a ScriptableObject that nothing
                // else references can therefore be garbage-collected and then drop out of
                // AllObjects and FindSceneObjects. In Unity such an object stays loaded until it
                // is destroyed or unused assets are unloaded.
                Assets.Add(new WeakReference<Object>(engineObject));
                if (Assets.Count > _assetsAtLastCompaction * 2 + 1024)
                {
                    Assets.RemoveAll(reference => !reference.TryGetTarget(out Object target) || target._destroyed);
                    _assetsAtLastCompaction = Assets.Count;
                }
            }
        }

        private static WeakReference<Object>[] AssetsSnapshot()
        {
            lock (Assets)
            {
                return Assets.ToArray();
            }
        }

        internal static void NotifyParentChanged(Transform root)
        {
            foreach (Transform transform in Hierarchy.SelfAndDescendants(root).ToArray())
            {
                GameObject gameObject = transform.gameObject;
                if (gameObject == null || gameObject._destroyed || !gameObject.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component component in gameObject._components.ToArray())
                {
                    if (component is MonoBehaviour behaviour && behaviour._awakened && !behaviour._destroyed && Lifecycle.Has(behaviour.GetType(), "OnTransformParentChanged"))
                    {
                        Lifecycle.Call(behaviour, "OnTransformParentChanged");
                    }
                }
            }
        }

        internal static void RegisterGameObject(GameObject gameObject)
        {
            GameObjects.Add(gameObject);
        }

        internal static IEnumerable<Object> AllObjects()
        {
            foreach (GameObject gameObject in GameObjects.ToArray())
            {
                if (gameObject._destroyed)
                {
                    continue;
                }
                yield return gameObject;
                foreach (Component component in gameObject._components.ToArray())
                {
                    if (!component._destroyed)
                    {
                        yield return component;
                    }
                }
            }
            foreach (WeakReference<Object> reference in AssetsSnapshot())
            {
                if (reference.TryGetTarget(out Object asset) && !asset._destroyed)
                {
                    yield return asset;
                }
            }
        }

        internal static IEnumerable<Object> FindSceneObjects(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject gameObject in GameObjects.ToArray())
            {
                if (gameObject._destroyed || (!includeInactive && !gameObject.activeInHierarchy) || gameObject.IsInAsset)
                {
                    continue;
                }
                if (type.IsInstanceOfType(gameObject))
                {
                    found.Add(gameObject);
                    continue;
                }
                foreach (Component component in gameObject._components)
                {
                    if (component._destroyed || !type.IsInstanceOfType(component))
                    {
                        continue;
                    }
                    found.Add(component);
                }
            }
            if (!typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type))
            {
                foreach (WeakReference<Object> reference in AssetsSnapshot())
                {
                    if (reference.TryGetTarget(out Object asset) && !asset._destroyed && type.IsInstanceOfType(asset) && asset is ScriptableObject)
                    {
                        found.Add(asset);
                    }
                }
            }
            return found;
        }

        internal static void OnComponentAdded(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                Behaviours.Add(behaviour);
                behaviour._startPending = true;
                if (behaviour.gameObject.activeInHierarchy && !Cloning.IsCloning)
                {
                    SwitchBehaviour(behaviour);
                }
            }
        }

        internal static void RefreshBehaviour(MonoBehaviour behaviour)
        {
            if (!Cloning.IsCloning)
            {
                SwitchBehaviour(behaviour);
            }
        }

        private static void SwitchBehaviour(MonoBehaviour behaviour)
        {
            if (behaviour._destroyed || behaviour.gameObject == null || behaviour.gameObject.IsInAsset)
            {
                return;
            }
            bool active = behaviour.gameObject.activeInHierarchy;
            if (active && !behaviour._awakened)
            {
                behaviour._awakened = true;
                Lifecycle.Call(behaviour, "Awake");
                if (behaviour._destroyed || behaviour.gameObject == null)
                {
                    return;
                }
                active = behaviour.gameObject.activeInHierarchy;
            }
            bool shouldBeOn = active && behaviour._enabled;
            if (shouldBeOn && !behaviour._switchedOn)
            {
                behaviour._switchedOn = true;
                Lifecycle.Call(behaviour, "OnEnable");
            }
            else if (!shouldBeOn && behaviour._switchedOn)
            {
                behaviour._switchedOn = false;
                Lifecycle.Call(behaviour, "OnDisable");
            }
            if (!active)
            {
                foreach (Coroutine coroutine in behaviour._coroutines.ToArray())
                {
                    coroutine.Stop();
                }
            }
        }

        internal static void RefreshActivation(Transform root)
        {
            if (Cloning.IsCloning)
            {
                return;
            }
            foreach (Transform transform in Hierarchy.SelfAndDescendants(root).ToArray())
            {
                GameObject gameObject = transform.gameObject;
                if (gameObject == null || gameObject._destroyed)
                {
                    continue;
                }
                foreach (Component component in gameObject._components.ToArray())
                {
                    if (component is MonoBehaviour behaviour)
                    {
                        SwitchBehaviour(behaviour);
                    }
                }
            }
        }

        internal static void AwakenClone(GameObject clone)
        {
            RefreshActivation(clone.transform);
        }

        internal static void NoteInvoker(MonoBehaviour behaviour)
        {
            Invokers.Add(behaviour);
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour._startPending && behaviour._switchedOn && !behaviour._destroyed)
                {
                    behaviour._startPending = false;
                    behaviour._started = true;
                    Lifecycle.Call(behaviour, "Start");
                }
            }
        }

        private static void RunInvokes()
        {
            foreach (MonoBehaviour behaviour in Invokers.ToArray())
            {
                if (behaviour._destroyed)
                {
                    Invokers.Remove(behaviour);
                    continue;
                }
                foreach (MonoBehaviour.InvokeEntry entry in behaviour._invokes.ToArray())
                {
                    if (entry.DueTime > Time.time || !behaviour._invokes.Contains(entry))
                    {
                        continue;
                    }
                    if (entry.RepeatRate > 0f)
                    {
                        entry.DueTime += entry.RepeatRate;
                        if (entry.DueTime <= Time.time)
                        {
                            entry.DueTime = Time.time + entry.RepeatRate;
                        }
                    }
                    else
                    {
                        behaviour._invokes.Remove(entry);
                    }
                    if (!behaviour.gameObject.activeInHierarchy && entry.RepeatRate <= 0f)
                    {
                        continue;
                    }
                    if (!Lifecycle.Call(behaviour, entry.MethodName))
                    {
                        Debug.LogError("Trying to Invoke method: " + behaviour.GetType().Name + "." + entry.MethodName + " couldn't be called.");
                    }
                    if (behaviour._destroyed)
                    {
                        break;
                    }
                }
                if (behaviour._invokes.Count == 0)
                {
                    Invokers.Remove(behaviour);
                }
            }
        }

        private static void RunCoroutines(WaitPhase phase)
        {
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (coroutine.IsFinished)
                {
                    continue;
                }
                if (coroutine.OwnerGone)
                {
                    coroutine.Stop();
                    continue;
                }
                if (coroutine.IsReady(phase))
                {
                    coroutine.Step();
                }
            }
            Coroutines.RemoveAll(coroutine => coroutine.IsFinished);
        }

        internal static void ScheduleDestroy(Object target, float delay)
        {
            if (delay > 0f)
            {
                TimedDestroys.Add((target, Time.time + delay));
                return;
            }
            if (!target._destroyPending)
            {
                target._destroyPending = true;
                PendingDestroys.Add(target);
            }
        }

        private static void RunDestroys()
        {
            for (int i = TimedDestroys.Count - 1; i >= 0; i--)
            {
                if (TimedDestroys[i].DueTime <= Time.time)
                {
                    Object target = TimedDestroys[i].Target;
                    TimedDestroys.RemoveAt(i);
                    if (!target._destroyPending)
                    {
                        target._destroyPending = true;
                        PendingDestroys.Add(target);
                    }
                }
            }
            while (PendingDestroys.Count > 0)
            {
                Object[] batch = PendingDestroys.ToArray();
                PendingDestroys.Clear();
                foreach (Object target in batch)
                {
                    DestroyNow(target);
                }
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (target._destroyed)
            {
                return;
            }
            switch (target)
            {
                case GameObject gameObject:
                    DestroyGameObject(gameObject);
                    break;
                case Transform transform:
                    if (transform.gameObject != null && !transform.gameObject._destroyed)
                    {
                        Debug.LogError("Destroying the transform component is not allowed.");
                        target._destroyPending = false;
                        return;
                    }
                    target._destroyed = true;
                    break;
                case Component component:
                    DestroyComponent(component, true);
                    break;
                default:
                    target._destroyed = true;
                    target.OnDestroyedByEngine();
                    break;
            }
        }

        private static void DestroyComponent(Component component, bool detach)
        {
            if (component._destroyed)
            {
                return;
            }
            if (component is MonoBehaviour behaviour)
            {
                if (behaviour._switchedOn)
                {
                    behaviour._switchedOn = false;
                    Lifecycle.Call(behaviour, "OnDisable");
                }
                if (behaviour._awakened)
                {
                    Lifecycle.Call(behaviour, "OnDestroy");
                }
                foreach (Coroutine coroutine in behaviour._coroutines.ToArray())
                {
                    coroutine.Stop();
                }
                behaviour._invokes.Clear();
                Behaviours.Remove(behaviour);
            }
            component._destroyed = true;
            component.OnDestroyedByEngine();
            if (detach)
            {
                component.gameObject?._components.Remove(component);
            }
        }

        private static void DestroyGameObject(GameObject gameObject)
        {
            Transform[] subtree = Hierarchy.SelfAndDescendants(gameObject.transform).ToArray();
            foreach (Transform transform in subtree)
            {
                foreach (Component component in transform.gameObject._components.ToArray())
                {
                    if (component is MonoBehaviour behaviour && behaviour._switchedOn && !behaviour._destroyed)
                    {
                        behaviour._switchedOn = false;
                        Lifecycle.Call(behaviour, "OnDisable");
                    }
                }
            }
            foreach (Transform transform in subtree)
            {
                foreach (Component component in transform.gameObject._components.ToArray())
                {
                    if (!(component is Transform))
                    {
                        DestroyComponent(component, false);
                    }
                }
            }
            Transform root = gameObject.transform;
            if (!ReferenceEquals(root._parent, null))
            {
                root._parent._children.Remove(root);
                root._parent = null;
            }
            foreach (Transform transform in subtree)
            {
                transform._destroyed = true;
                transform.gameObject._destroyed = true;
            }
        }

        private static void Compact()
        {
            GameObjects.RemoveAll(gameObject => gameObject._destroyed);
        }
    }

    internal static class Hierarchy
    {
        public static IEnumerable<Transform> SelfAndDescendants(Transform root)
        {
            var result = new List<Transform>();
            Collect(root, result);
            return result;
        }

        private static void Collect(Transform transform, List<Transform> result)
        {
            result.Add(transform);
            foreach (Transform child in transform._children)
            {
                Collect(child, result);
            }
        }

        public static IEnumerable<T> ComponentsInChildren<T>(GameObject root, bool includeInactive)
        {
            var result = new List<T>();
            CollectComponents(root.transform, includeInactive, result);
            return result;
        }

        private static void CollectComponents<T>(Transform transform, bool includeInactive, List<T> result)
        {
            GameObject gameObject = transform.gameObject;
            if (gameObject == null || gameObject._destroyed || (!includeInactive && !gameObject.activeInHierarchy))
            {
                return;
            }
            foreach (Component component in gameObject._components)
            {
                if (component is T typed && !component._destroyed)
                {
                    result.Add(typed);
                }
            }
            foreach (Transform child in transform._children)
            {
                CollectComponents(child, includeInactive, result);
            }
        }

        public static IEnumerable<T> ComponentsInParent<T>(GameObject start, bool includeInactive)
        {
            var result = new List<T>();
            for (Transform current = start.transform; !ReferenceEquals(current, null); current = current._parent)
            {
                GameObject gameObject = current.gameObject;
                if (gameObject == null || gameObject._destroyed || (!includeInactive && !gameObject.activeInHierarchy))
                {
                    continue;
                }
                foreach (Component component in gameObject._components)
                {
                    if (component is T typed && !component._destroyed)
                    {
                        result.Add(typed);
                    }
                }
            }
            return result;
        }
    }
}
