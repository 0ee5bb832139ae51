namespace AlnoTo.Fonts;

// The CFF INDEX writer halves of CffSubsetter and CidKeyedCffWriter.

public static partial class CffSubsetter
{
    /// <summary>
    /// CFF INDEX: 2-byte count, offSize, count + 1 offsets starting at 1, then the objects back to
    /// back. An empty INDEX is just the 2-byte zero count.
    /// </summary>
    internal static byte[] EncodeIndex(IReadOnlyList<byte[]> objects)
    {
        using var ms = new MemoryStream();
        var count = objects.Count;
        ms.WriteByte((byte)(count >> 8));
        ms.WriteByte((byte)count);
        if (count == 0) return ms.ToArray();

        var payload = objects.Sum(o => o.Length);
        // The last offset is payload + 1 and must fit the field width.
        int offSize;
        if (payload + 1 <= 0xFF) offSize = 1;
        else if (payload + 1 <= 0xFFFF) offSize = 2;
        else if (payload + 1 <= 0xFFFFFF) offSize = 3;
        else offSize = 4;
        ms.WriteByte((byte)offSize);

        var offset = 1;
        WriteIndexOffset(ms, offset, offSize);
        foreach (var obj in objects)
        {
            offset += obj.Length;
            WriteIndexOffset(ms, offset, offSize);
        }

        foreach (var obj in objects) ms.Write(obj);
        return ms.ToArray();
    }

    private static void WriteIndexOffset(MemoryStream ms, int value, int offSize)
    {
        for (var shift = (offSize - 1) * 8; shift >= 0; shift -= 8)
            ms.WriteByte((byte)(value >> shift));
    }
}

public static partial class CidKeyedCffWriter
{
    /// <summary>CFF INDEX, written as <see cref="CffSubsetter.EncodeIndex"/> writes it.</summary>
    internal static byte[] EncodeIndex(IReadOnlyList<byte[]> objects) => CffSubsetter.EncodeIndex(objects);
}
