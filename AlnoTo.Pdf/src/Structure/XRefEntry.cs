namespace AlnoTo.Pdf.Structure;

/// <summary>Describes one cross-reference table entry.</summary>
public readonly record struct XRefEntry(XRefEntryType Type, long Offset, int Generation, int ObjectStreamNumber, int IndexInStream)
{
    /// <summary>Gets a free object entry.</summary>
    public static XRefEntry Free => new(XRefEntryType.Free, 0, ushort.MaxValue, 0, 0);
    /// <summary>Creates a normal object entry at an absolute byte offset.</summary>
    public static XRefEntry Normal(long offset, int generation)
    {
        return new(XRefEntryType.Normal, offset, generation, 0, 0);
    }
    /// <summary>Creates an object stream entry.</summary>
    public static XRefEntry Compressed(int streamNumber, int index)
    {
        // Offset and Generation stay 0. The location is the object stream number plus the index
        // inside it.
        return new(XRefEntryType.Compressed, 0, 0, streamNumber, index);
    }
}
