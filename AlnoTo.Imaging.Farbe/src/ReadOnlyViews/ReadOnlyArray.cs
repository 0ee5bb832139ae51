/*
 * Wraps an array as a read-only list behind the non-generic and generic collection interfaces. It
 * keeps the array reference it is given, so later writes to that array show through. Every member
 * that would add, remove, clear, insert or set throws NotSupportedException. All members are
 * explicit interface implementations, so callers reach them only through an interface-typed
 * reference.
 */
namespace ReadOnlyViews {
internal sealed class ReadOnlyArray<T> : System.Collections.IEnumerable,
  System.Collections.ICollection,
  System.Collections.IList,
  System.Collections.Generic.IEnumerable<T>,
  System.Collections.Generic.IReadOnlyCollection<T>,
  System.Collections.Generic.IReadOnlyList<T>,
  System.Collections.Generic.ICollection<T>,
  System.Collections.Generic.IList<T> {
private readonly T[] _items;
/// <summary>
/// The array is stored, not copied, and its length cannot change, matching IsFixedSize.
/// </summary>
public ReadOnlyArray(T[] items) {
_items = items;
}

System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
return _items.GetEnumerator();
}

int System.Collections.ICollection.Count {
get{return _items.Length;
}
}

bool System.Collections.ICollection.IsSynchronized {
get{return false;
}
}

object System.Collections.ICollection.SyncRoot {
// Returns the wrapper itself as the lock object; IsSynchronized is false, so the wrapper does no
// locking of its own.
get{return this;
}
}

void System.Collections.ICollection.CopyTo(System.Array array,int index) {
// Copies straight from the backing array, so type and bounds checks are those Array.CopyTo makes.
_items.CopyTo(array,index);
}

object System.Collections.IList.this[int index]{get{return _items[index];
}
set{throw new System.NotSupportedException();
}
}

bool System.Collections.IList.IsFixedSize {
get{return true;
}
}

bool System.Collections.IList.IsReadOnly {
get{return true;
}
}

int System.Collections.IList.Add(object value){
throw new System.NotSupportedException();
}

void System.Collections.IList.Clear() {
throw new System.NotSupportedException();
}

bool System.Collections.IList.Contains(object value){
// Contains and IndexOf go through the array's own IList implementation with default equality;
// IndexOf returns -1 when the value is absent.
return ((System.Collections.IList)_items).Contains(value);
}

int System.Collections.IList.IndexOf(object value){
return ((System.Collections.IList)_items).IndexOf(value);
}

void System.Collections.IList.Insert(int index,object value) {
throw new System.NotSupportedException();
}

void System.Collections.IList.Remove(object value) {
throw new System.NotSupportedException();
}

void System.Collections.IList.RemoveAt(int index) {
throw new System.NotSupportedException();
}

System.Collections.Generic.IEnumerator<T> System.Collections.Generic.IEnumerable<T>.GetEnumerator() {
// Enumerates the backing array directly, in index order.
return ((System.Collections.Generic.IEnumerable<T>)_items).GetEnumerator();
}

int System.Collections.Generic.IReadOnlyCollection<T>.Count {
get{return _items.Length;
}
}

/// <summary>
/// Indexers read the array directly, so an index outside 0..Length-1 throws
/// IndexOutOfRangeException.
/// </summary>
T System.Collections.Generic.IReadOnlyList<T>.this[int index]{get{return _items[index];
}
}

int System.Collections.Generic.ICollection<T>.Count {
get{return _items.Length;
}
}

bool System.Collections.Generic.ICollection<T>.IsReadOnly {
get{return true;
}
}

void System.Collections.Generic.ICollection<T>.Add(T item) {
throw new System.NotSupportedException();
}

void System.Collections.Generic.ICollection<T>.Clear() {
throw new System.NotSupportedException();
}

bool System.Collections.Generic.ICollection<T>.Contains(T item){
return ((System.Collections.Generic.ICollection<T>)_items).Contains(item);
}

void System.Collections.Generic.ICollection<T>.CopyTo(T[] array,int index) {
((System.Collections.Generic.ICollection<T>)_items).CopyTo(array,index);
}

bool System.Collections.Generic.ICollection<T>.Remove(T item) {
throw new System.NotSupportedException();
}

T System.Collections.Generic.IList<T>.this[int index]{get{return _items[index];
}
set{throw new System.NotSupportedException();
}
}

int System.Collections.Generic.IList<T>.IndexOf(T item){
return ((System.Collections.Generic.IList<T>)_items).IndexOf(item);
}

void System.Collections.Generic.IList<T>.Insert(int index,T item) {
throw new System.NotSupportedException();
}

void System.Collections.Generic.IList<T>.RemoveAt(int index) {
throw new System.NotSupportedException();
}
}
}
