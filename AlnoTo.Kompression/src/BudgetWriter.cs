namespace AlnoTo.Kompression;

/// <summary>
/// Ein Byte-Puffer mit einer harten Obergrenze. Schreiben jenseits
/// der Grenze ist ein InvalidDataException – der Dekodierer kann
/// die Obergrenze nicht vergessen.
/// </summary>
public sealed class BudgetWriter(long maxDecodedBytes)
{
    private readonly long _maxDecodierteBytes = maxDecodedBytes;
    private readonly System.Collections.Generic.List<byte> _puffer = [];

    /// <summary>Aktuelle Anzahl geschriebener Bytes.</summary>
    public int Count => _puffer.Count;

    /// <summary>
    /// Schreibt ein einzelnes Byte unter Einhaltung der Budgetgrenze.
    /// </summary>
    public void WriteByte(byte value)
    {
        Regel(1);
        _puffer.Add(value);
    }

    /// <summary>
    /// Schreibt mehrere Bytes unter Einhaltung der Budgetgrenze.
    /// </summary>
    public void Write(ReadOnlySpan<byte> values)
    {
        Regel(values.Length);
        foreach (byte b in values)
        {
            _puffer.Add(b);
        }
    }

    /// <summary>Gibt den Puffer als Byte-Array zurück.</summary>
    public byte[] ToArray() => [.. _puffer];

    private void Regel(int anz)
    {
        // The long cast keeps Count plus anz from overflowing int. The check runs before any byte
        // is added: with limit 10 and Count 8, writing 3 bytes throws and Count stays 8.
        if (_puffer.Count + (long)anz > _maxDecodierteBytes)
        {
            throw new System.IO.InvalidDataException(
                Schluessel.bccz + _maxDecodierteBytes + Schluessel.bcaz);
        }
    }
}
