// The engine's plain stand-in: Transform, the place of a GameObject (local and world position, rotation and scale) and its parent and children.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 _localPosition = Vector3.zero;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        protected Transform()
        {
        }

        public bool hasChanged { get; set; } = true;

        public int hierarchyCount => 1 + CountDescendants(this);

        private static int CountDescendants(Transform transform)
        {
            int count = 0;
            foreach (Transform child in transform._children)
            {
                count += 1 + CountDescendants(child);
            }
            return count;
        }

        public Vector3 localPosition
        {
            get => _localPosition;
            set
            {
                _localPosition = value;
                hasChanged = true;
            }
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set
            {
                _localRotation = Quaternion.Normalize(value);
                hasChanged = true;
            }
        }

        public Vector3 localScale
        {
            get => _localScale;
            set
            {
                _localScale = value;
                hasChanged = true;
            }
        }

        public Vector3 localEulerAngles
        {
            get => _localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => ReferenceEquals(_parent, null) ? _localPosition : _parent.TransformPoint(_localPosition);
            set => localPosition = ReferenceEquals(_parent, null) ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => ReferenceEquals(_parent, null) ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = ReferenceEquals(_parent, null) ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>
        /// Multiplies local scales axis by axis up the chain and ignores rotation, so under a
        /// rotated parent with uneven scale it differs from Unity, which takes it from the full
        /// matrix.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                if (ReferenceEquals(_parent, null))
                {
                    return _localScale;
                }
                return Vector3.Scale(_parent.lossyScale, _localScale);
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return ReferenceEquals(_parent, null) ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform current = this;
                while (!ReferenceEquals(current._parent, null))
                {
                    current = current._parent;
                }
                return current;
            }
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= _children.Count)
            {
                throw new UnityException("Transform child out of bounds");
            }
            return _children[index];
        }

        internal List<Transform> ChildrenSnapshot() => new List<Transform>(_children);

        /// <summary>
        /// Enumerates a copy of the child list taken when the loop starts, so reparenting children
        /// inside a foreach does not change what the loop visits, unlike Unity's live enumeration.
        /// </summary>
        public IEnumerator GetEnumerator() => ChildrenSnapshot().GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent))
            {
                return;
            }
            if (!ReferenceEquals(parent, null) && (parent._destroyed || parent.IsChildOf(this)))
            {
                return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            if (!ReferenceEquals(_parent, null))
            {
                _parent._children.Remove(this);
            }
            _parent = parent;
            if (!ReferenceEquals(parent, null))
            {
                parent._children.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                if (ReferenceEquals(parent, null))
                {
                    _localScale = worldScale;
                }
                else
                {
                    Vector3 parentScale = parent.lossyScale;
                    _localScale = new Vector3(
                        parentScale.x != 0f ? worldScale.x / parentScale.x : worldScale.x,
                        parentScale.y != 0f ? worldScale.y / parentScale.y : worldScale.y,
                        parentScale.z != 0f ? worldScale.z / parentScale.z : worldScale.z);
                }
            }
            hasChanged = true;
            OnParentChanged();
            if (gameObject != null)
            {
                EngineStandIn.RefreshActivation(this);
                EngineStandIn.NotifyParentChanged(this);
            }
        }

        internal virtual void OnParentChanged()
        {
        }

        internal void SetParentWithoutNotice(Transform parent)
        {
            if (!ReferenceEquals(_parent, null))
            {
                _parent._children.Remove(this);
            }
            _parent = parent;
            if (!ReferenceEquals(parent, null))
            {
                parent._children.Add(this);
            }
            OnParentChanged();
        }

        public bool IsChildOf(Transform parent)
        {
            if (ReferenceEquals(parent, null))
            {
                return false;
            }
            for (Transform current = this; !ReferenceEquals(current, null); current = current._parent)
            {
                if (ReferenceEquals(current, parent))
                {
                    return true;
                }
            }
            return false;
        }

        public int GetSiblingIndex() => ReferenceEquals(_parent, null) ? EngineStandIn.RootIndexOf(this) : _parent._children.IndexOf(this);

        /// <summary>
        /// A root transform stays where it is here, while Unity moves it among the scene's root
        /// objects.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (ReferenceEquals(_parent, null))
            {
                return;
            }
            List<Transform> siblings = _parent._children;
            siblings.Remove(this);
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Transform Find(string n)
        {
            if (n == null)
            {
                return null;
            }
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                if (part == "..")
                {
                    current = current._parent;
                    if (ReferenceEquals(current, null))
                    {
                        return null;
                    }
                    continue;
                }
                Transform next = null;
                foreach (Transform child in current._children)
                {
                    if (child.name == part && !child._destroyed)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public Transform FindChild(string n) => Find(n);

        public Vector3 TransformPoint(Vector3 position)
        {
            Transform current = this;
            while (!ReferenceEquals(current, null))
            {
                position = current._localRotation * Vector3.Scale(current._localScale, position) + current._localPosition;
                current = current._parent;
            }
            return position;
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 local = ReferenceEquals(_parent, null) ? position : _parent.InverseTransformPoint(position);
            local = Quaternion.Inverse(_localRotation) * (local - _localPosition);
            return DivideByScale(local, _localScale);
        }

        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));

        public Vector3 TransformVector(Vector3 vector)
        {
            Transform current = this;
            while (!ReferenceEquals(current, null))
            {
                vector = current._localRotation * Vector3.Scale(current._localScale, vector);
                current = current._parent;
            }
            return vector;
        }

        public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 local = ReferenceEquals(_parent, null) ? vector : _parent.InverseTransformVector(vector);
            return DivideByScale(Quaternion.Inverse(_localRotation) * local, _localScale);
        }

        public Vector3 InverseTransformVector(float x, float y, float z) => InverseTransformVector(new Vector3(x, y, z));

        private static Vector3 DivideByScale(Vector3 value, Vector3 scale)
        {
            return new Vector3(
                scale.x != 0f ? value.x / scale.x : 0f,
                scale.y != 0f ? value.y / scale.y : 0f,
                scale.z != 0f ? value.z / scale.z : 0f);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);

        public void Translate(Vector3 translation, Space relativeTo)
        {
            if (relativeTo == Space.World)
            {
                position += translation;
            }
            else
            {
                position += TransformDirection(translation);
            }
        }

        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
        public void Translate(float x, float y, float z, Space relativeTo) => Translate(new Vector3(x, y, z), relativeTo);
        public void Translate(Vector3 translation, Transform relativeTo) => position += ReferenceEquals(relativeTo, null) ? translation : relativeTo.TransformDirection(translation);

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion euler = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
            {
                localRotation = _localRotation * euler;
            }
            else
            {
                rotation = euler * rotation;
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self)
            {
                rotation = rotation * Quaternion.AngleAxis(angle, axis);
            }
            else
            {
                rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            }
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            position = point + turn * (position - point);
            rotation = turn * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 direction = worldPosition - position;
            if (direction.sqrMagnitude > Vector3.kEpsilon * Vector3.kEpsilon)
            {
                rotation = Quaternion.LookRotation(direction, worldUp);
            }
        }

        internal void CopyFrom(Transform source)
        {
            _localPosition = source._localPosition;
            _localRotation = source._localRotation;
            _localScale = source._localScale;
            hasChanged = source.hasChanged;
            CopyExtraFrom(source);
        }

        internal virtual void CopyExtraFrom(Transform source)
        {
        }

        internal void HandOverTo(Transform replacement)
        {
            replacement._parent = _parent;
            if (!ReferenceEquals(_parent, null))
            {
                int index = _parent._children.IndexOf(this);
                _parent._children[index] = replacement;
            }
            foreach (Transform child in _children)
            {
                child._parent = replacement;
                replacement._children.Add(child);
            }
            _children.Clear();
            _parent = null;
        }
    }

    public enum Space
    {
        World = 0,
        Self = 1
    }
}
