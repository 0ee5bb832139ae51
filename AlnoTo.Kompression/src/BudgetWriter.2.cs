namespace AlnoTo.Kompression;

/// <summary>Dynamisches byte-Array mit Dekodierbudget für die Streamfilter.</summary>
public sealed class BudgetWriter
{
    private readonly long _maxDecodedBytes;
    private readonly List<byte> _buffer;

    /// <summary>Initialisiert einen neuen Schreiber.</summary>
    /// <param name="maxDecodedBytes">Maximale erlaubte Größe in Bytes; 0 ist zulässig.</param>
    public BudgetWriter(long maxDecodedBytes)
    {
        _maxDecodedBytes = maxDecodedBytes;
        _buffer = new List<byte>();
    }

    /// <summary>Aktuelle Anzahl der geschriebenen Bytes.</summary>
    public int Count => _buffer.Count;

    /// <summary>Schreibt ein Byte in den Puffer.</summary>
    /// <param name="value">Zu schreibendes Byte.</param>
    /// <exception cref="InvalidDataException">Wenn das Byte die Budgetgrenze übersteigt.</exception>
    public void WriteByte(byte value)
    {
        EnsureBudget(1);
        _buffer.Add(value);
    }

    /// <summary>Schreibt mehrere Bytes in den Puffer.</summary>
    /// <param name="values">Zu schreibende Bytes.</param>
    /// <exception cref="InvalidDataException">Wenn die Bytes die Budgetgrenze übersteigen.</exception>
    public void Write(ReadOnlySpan<byte> values)
    {
        // The budget is checked before any byte is added, so a rejected write leaves the buffer
        // unchanged.
        EnsureBudget(values.Length);
        foreach (byte value in values)
        {
            _buffer.Add(value);
        }
    }

    /// <summary>Gibt eine Kopie der geschriebenen Bytes zurück.</summary>
    /// <returns>Neue Array-Kopie.</returns>
    public byte[] ToArray() => _buffer.ToArray();

    private void EnsureBudget(int additional)
    {
        // The widening to long keeps the sum from overflowing int near int.MaxValue.
        if (_buffer.Count + (long)additional > _maxDecodedBytes)
            throw new InvalidDataException(
                $"Dekodierter Stream ueberschreitet das Budget von {_maxDecodedBytes} Bytes.");
    }
}
