// The engine's plain stand-in: Component, the base of everything attached to a GameObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each call is passed to the owning GameObject set by AttachTo, and most of them use it
    /// without a null check, so on a component with no owner they throw NullReferenceException, a
    /// case Unity does not have, since its components always belong to a GameObject.
    /// </summary>
    public class Component : Object
    {
        private GameObject _gameObject;

        internal virtual void AttachTo(GameObject owner)
        {
            _gameObject = owner;
        }

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?.transform;

        /// <summary>
        /// A component with no GameObject keeps a name of its own here, while in Unity a
        /// component's name is always its GameObject's name.
        /// </summary>
        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set
            {
                if (_gameObject != null)
                {
                    _gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public string tag
        {
            get => _gameObject?.tag;
            set => _gameObject.tag = value;
        }

        public bool CompareTag(string tag) => _gameObject != null && _gameObject.CompareTag(tag);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public Component GetComponent(string type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => _gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => _gameObject.GetComponents(type);
        public void GetComponents(Type type, List<Component> results) => _gameObject.GetComponents(type, results);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => _gameObject.GetComponentInChildren(t, false);
        public Component GetComponentInChildren(Type t, bool includeInactive) => _gameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => _gameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => _gameObject.GetComponentsInChildren(includeInactive, result);
        public Component[] GetComponentsInChildren(Type t) => _gameObject.GetComponentsInChildren(t, false);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => _gameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => _gameObject.GetComponentInParent(t, false);
        public Component GetComponentInParent(Type t, bool includeInactive) => _gameObject.GetComponentInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>() => _gameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => _gameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => _gameObject.GetComponentsInParent(includeInactive, results);
        public Component[] GetComponentsInParent(Type t) => _gameObject.GetComponentsInParent(t, false);
        public Component[] GetComponentsInParent(Type t, bool includeInactive) => _gameObject.GetComponentsInParent(t, includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (this is MonoBehaviour behaviour && gameObject != null)
                {
                    EngineStandIn.RefreshBehaviour(behaviour);
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject != null && gameObject.activeInHierarchy;
    }
}
