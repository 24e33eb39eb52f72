// The engine's plain stand-in: NativeArray, a fixed-length array the engine hands out (held in managed memory here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        private T[] _items;

        /// <summary>
        /// The allocator is ignored, while Unity rejects an invalid allocator.
        /// </summary>
        public NativeArray(int length, Allocator allocator)
        {
            _items = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            _items = (T[])array.Clone();
        }

        public int Length => _items?.Length ?? 0;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public T[] ToArray() => _items == null ? Array.Empty<T>() : (T[])_items.Clone();

        /// <summary>
        /// Copies the shorter length, while Unity throws when the lengths differ.
        /// </summary>
        public void CopyFrom(T[] array) => Array.Copy(array, _items, Math.Min(array.Length, Length));

        public void CopyTo(T[] array) => Array.Copy(_items ?? Array.Empty<T>(), array, Math.Min(array.Length, Length));

        public void Dispose()
        {
            _items = null;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_items ?? Array.Empty<T>())).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(_items, other._items);

        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);

        public override int GetHashCode() => _items?.GetHashCode() ?? 0;
    }
}
