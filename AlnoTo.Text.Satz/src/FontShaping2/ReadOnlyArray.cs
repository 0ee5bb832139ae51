/*
 * Presents an array as a read-only list through IList<T>, IReadOnlyList<T> and the non-generic
 * IList. Every member is an explicit interface implementation, so callers can reach it only
 * through one of those interfaces. Reads go to the wrapped array, and every mutator, including
 * both indexer setters, throws NotSupportedException.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace FontShaping2;

sealed internal class ReadOnlyArray<T>(T[] items) : IList<T>, IReadOnlyList<T>, IList
{
   /// <summary>
   /// The constructor stores the given array itself, so later writes to it by other holders show
   /// through this view.
   /// </summary>
   private readonly T[] items = items;

   #region Interfaces:IEnumerable

   IEnumerator IEnumerable.GetEnumerator() => this.items.GetEnumerator();

   #endregion

   #region Interfaces:IList

   int ICollection.           Count            => this.items.Length;
   bool ICollection.          IsSynchronized   => false;
   /// <summary>
   /// The wrapper itself serves as the lock object.
   /// </summary>
   object ICollection.        SyncRoot         => this;
   void ICollection.          CopyTo(Array array, int                                          index)   => this.items.CopyTo(array, index);
   object? IList.             this[int        index]    { get => this.items[index]; set => throw new NotSupportedException(); }
   /// <summary>
   /// Fixed size and read-only together tell IList users that neither the length nor the elements
   /// change.
   /// </summary>
   bool IList.                IsFixedSize      => true;
   bool IList.                IsReadOnly       => true;
   int IList.                 Add(object?     value) => throw new NotSupportedException();
   void IList.                Clear()                => throw new NotSupportedException();
   /// <summary>
   /// Contains and IndexOf use the array's own IList implementation, which compares with Equals; a
   /// missing value gives false or -1.
   /// </summary>
   bool IList.                Contains(object? value) => ( (IList)this.items ).Contains(value);
   int IList.                 IndexOf(object?  value) => ( (IList)this.items ).IndexOf(value);
   void IList.                Insert(int       index, object? value) => throw new NotSupportedException();
   void IList.                Remove(object? value)              => throw new NotSupportedException();
   void IList.                RemoveAt(int    index)                 => throw new NotSupportedException();

   #endregion

   #region Interfaces:IReadOnlyList<T>

   IEnumerator<T> IEnumerable<T>.                   GetEnumerator()     => ( (IEnumerable<T>)this.items ).GetEnumerator();
   int IReadOnlyCollection<T>.                       Count               => this.items.Length;
   [SuppressMessage("Style", "IDE0251")]
   T IReadOnlyList<T>.                              this[int       index] => this.items[index];

   #endregion

   #region Interfaces:ICollection<T>

   int ICollection<T>.     Count                 => this.items.Length;
   bool ICollection<T>.    IsReadOnly            => true;
   void ICollection<T>.    Add(T          item)    => throw new NotSupportedException();
   void ICollection<T>.    Clear()               => throw new NotSupportedException();
   bool ICollection<T>.    Contains(T     item)    => ( (ICollection<T>)this.items ).Contains(item);
   /// <summary>
   /// The array's CopyTo throws if the target is null or too short from index onward.
   /// </summary>
   void ICollection<T>.    CopyTo(T[]     array, int                               index)   => ( (ICollection<T>)this.items ).CopyTo(array, index);
   bool ICollection<T>.    Remove(T       item)    => throw new NotSupportedException();

   #endregion

   #region Interfaces:IList<T>

   [SuppressMessage("Style", "IDE0251")]
   T IList<T>.                                      this[int       index]    { get => this.items[index]; set => throw new NotSupportedException(); }
   int IList<T>.                                     IndexOf(T     item)    => ( (IList<T>)this.items ).IndexOf(item);
   void IList<T>.                                    Insert(int     index, T item) => throw new NotSupportedException();
   void IList<T>.                                    RemoveAt(int   index)       => throw new NotSupportedException();

   #endregion
}
