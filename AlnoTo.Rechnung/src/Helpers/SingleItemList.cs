/*
 * Presents one value as a fixed, read-only list of length one without allocating an array. Count
 * is always 1, only index 0 is valid, and Contains and IndexOf compare with
 * EqualityComparer<T>.Default. A nested enumerator yields the value exactly once per pass.
 * Mutating members throw NotSupportedException, as in the array-backed wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Helpers
{
    internal sealed class SingleItemList<T> : IList<T>, IReadOnlyList<T>, IList
    {
        /// <summary>
        /// A null or default value still counts as the one element.
        /// </summary>
        private readonly T item;
        public SingleItemList(T value) { this.item = value; }

        IEnumerator IEnumerable.GetEnumerator() => new SingleItemEnumerator(item);

        int ICollection.Count => 1;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
        /// <summary>
        /// Array.SetValue does the type and bounds checks on the target.
        /// </summary>
        void ICollection.CopyTo(Array array, int index) => array.SetValue(item, index);

        object? IList.this[int index]
        {
            // Any index other than 0 throws IndexOutOfRangeException, matching what an array would
            // throw.
            get { if (index != 0) throw new IndexOutOfRangeException(); return item; }
            set => throw new NotSupportedException();
        }

        bool IList.IsFixedSize => true;
        bool IList.IsReadOnly => true;

        int IList.Add(object? value) => throw new NotSupportedException();
        void IList.Clear() => throw new NotSupportedException();
        /// <summary>
        /// The (T?) cast makes an argument of another type throw InvalidCastException rather than
        /// return false.
        /// </summary>
        bool IList.Contains(object? value) => EqualityComparer<T>.Default.Equals(item, (T?)value);
        int IList.IndexOf(object? value) => EqualityComparer<T>.Default.Equals(item, (T?)value) ? 0 : -1;
        void IList.Insert(int index, object? value) => throw new NotSupportedException();
        void IList.Remove(object? value) => throw new NotSupportedException();
        void IList.RemoveAt(int index) => throw new NotSupportedException();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => new SingleItemEnumerator(item);

        int IReadOnlyCollection<T>.Count => 1;
        T IReadOnlyList<T>.this[int index] { get { if (index != 0) throw new IndexOutOfRangeException(); return item; } }

        int ICollection<T>.Count => 1;
        bool ICollection<T>.IsReadOnly => true;
        void ICollection<T>.Add(T value) => throw new NotSupportedException();
        void ICollection<T>.Clear() => throw new NotSupportedException();
        bool ICollection<T>.Contains(T value) => EqualityComparer<T>.Default.Equals(item, value);
        /// <summary>
        /// Writes a single slot. An arrayIndex past the end throws from the array access.
        /// </summary>
        void ICollection<T>.CopyTo(T[] array, int arrayIndex) => array[arrayIndex] = item;
        bool ICollection<T>.Remove(T value) => throw new NotSupportedException();

        T IList<T>.this[int index]
        {
            get { if (index != 0) throw new IndexOutOfRangeException(); return item; }
            set => throw new NotSupportedException();
        }
        int IList<T>.IndexOf(T value) => EqualityComparer<T>.Default.Equals(item, value) ? 0 : -1;
        void IList<T>.Insert(int index, T value) => throw new NotSupportedException();
        void IList<T>.RemoveAt(int index) => throw new NotSupportedException();

        /// <summary>
        /// A new enumerator is created for each GetEnumerator call, so concurrent or repeated loops
        /// each see the item once.
        /// </summary>
        private sealed class SingleItemEnumerator : IEnumerator<T>
        {
            private readonly T item;
            private bool moved;
            public SingleItemEnumerator(T value) { this.item = value; }
            object? IEnumerator.Current => item;
            T IEnumerator<T>.Current => item;
            /// <summary>
            /// The first call sets moved and returns true, and later calls return false until
            /// Reset. Current returns the item whatever the position, even before MoveNext.
            /// </summary>
            bool IEnumerator.MoveNext() => moved ? false : (moved = true);
            void IEnumerator.Reset() => moved = false;
            void IDisposable.Dispose() { }
        }
    }
}
