/*
 * Exposes an array as a read-only list through explicit implementations of the generic and
 * non-generic list interfaces. Each read forwards to the wrapped array, and each member that would
 * change the list throws NotSupportedException. Callers see the list only through an interface
 * cast, since the class declares no public members of its own besides the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Helpers
{
    internal sealed class ReadOnlyArray<T> : IList<T>, IReadOnlyList<T>, IList
    {
        private readonly T[] items;
        /// <summary>
        /// The array reference is stored without copying, so later writes to it by the owner show
        /// through the wrapper. A null array is accepted here, and any member then fails with
        /// NullReferenceException.
        /// </summary>
        public ReadOnlyArray(T[] value) { this.items = value; }

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        int ICollection.Count => items.Length;
        bool ICollection.IsSynchronized => false;
        /// <summary>
        /// The wrapper itself serves as the lock object.
        /// </summary>
        object ICollection.SyncRoot => this;
        void ICollection.CopyTo(Array array, int index) => items.CopyTo(array, index);

        /// <summary>
        /// Out-of-range indexes throw the array's own IndexOutOfRangeException.
        /// </summary>
        object? IList.this[int index]
        {
            get => items[index];
            set => throw new NotSupportedException();
        }

        bool IList.IsFixedSize => true;
        bool IList.IsReadOnly => true;

        int IList.Add(object? value) => throw new NotSupportedException();
        void IList.Clear() => throw new NotSupportedException();
        /// <summary>
        /// Casting to IList gives the array's non-generic search, which compares the boxed values
        /// with Equals.
        /// </summary>
        bool IList.Contains(object? value) => ((IList)items).Contains(value);
        int IList.IndexOf(object? value) => ((IList)items).IndexOf(value);
        void IList.Insert(int index, object? value) => throw new NotSupportedException();
        void IList.Remove(object? value) => throw new NotSupportedException();
        void IList.RemoveAt(int index) => throw new NotSupportedException();

        /// <summary>
        /// The cast is needed because the array's own GetEnumerator is non-generic.
        /// </summary>
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        int IReadOnlyCollection<T>.Count => items.Length;
        T IReadOnlyList<T>.this[int index] => items[index];

        int ICollection<T>.Count => items.Length;
        bool ICollection<T>.IsReadOnly => true;
        void ICollection<T>.Add(T item) => throw new NotSupportedException();
        void ICollection<T>.Clear() => throw new NotSupportedException();
        bool ICollection<T>.Contains(T item) => ((ICollection<T>)items).Contains(item);
        /// <summary>
        /// Bounds and length checks on the target come from the array's CopyTo.
        /// </summary>
        void ICollection<T>.CopyTo(T[] array, int arrayIndex) => ((ICollection<T>)items).CopyTo(array, arrayIndex);
        bool ICollection<T>.Remove(T item) => throw new NotSupportedException();

        T IList<T>.this[int index]
        {
            get => items[index];
            set => throw new NotSupportedException();
        }
        int IList<T>.IndexOf(T item) => ((IList<T>)items).IndexOf(item);
        void IList<T>.Insert(int index, T item) => throw new NotSupportedException();
        void IList<T>.RemoveAt(int index) => throw new NotSupportedException();
    }
}
