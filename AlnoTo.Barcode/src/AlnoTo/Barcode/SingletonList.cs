/*
 * Exposes one item as a read-only list: Count is always 1, index 0 returns it, and enumeration
 * yields it once.
 */
using System.Collections;
using System.Collections.Generic;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// A read-only list that holds exactly one item.
    /// </summary>
    internal sealed class SingletonList<T> : IReadOnlyList<T>
    {
        private readonly T item;

        public SingletonList(T item)
        {
            this.item = item;
        }

        public int Count => 1;

        /// <summary>
        /// Every other index, negatives included, throws; a null item is returned as stored.
        /// </summary>
        public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));

        public IEnumerator<T> GetEnumerator()
        {
            yield return item;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
