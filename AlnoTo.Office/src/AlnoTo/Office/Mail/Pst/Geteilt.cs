using System.Collections;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>Eine fertig gelesene Liste, nach außen nur lesbar; sie wird nicht kopiert.</summary>
internal sealed class Geteilt<T>(List<T> liste) : IReadOnlyList<T>
{
    public T this[int index] => liste[index];

    public int Count => liste.Count;

    public IEnumerator<T> GetEnumerator() => liste.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Teile eines geteilten Puffers als lesbare Liste; eine Zeilenmatrix im Heap ist ein einziger Teil.</summary>
internal sealed class SplitBufferRepository<T>(params T[] teile) : IReadOnlyList<T>
{
    public T this[int index] => teile[index];

    public int Count => teile.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)teile).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
