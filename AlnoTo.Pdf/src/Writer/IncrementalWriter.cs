/*
 * Appends a PDF incremental update: the original bytes are copied unchanged, each updated object
 * is written after them, and then a new cross-reference section and startxref footer are added.
 * The offsets recorded while writing objects feed the cross-reference. That section is a classic
 * xref table plus trailer, or an xref stream, depending on which form the original's startxref
 * points at. The new section's Prev links back to the original's startxref, and its Size covers
 * both the original objects and the updated ones.
 */
using System.Globalization;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Writer;

public static class IncrementalWriter
{
    public static byte[] AppendUpdate(ReadOnlyMemory<byte> original, IReadOnlyList<PdfUpdate> updates, PdfDictionary trailer)
    {
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(trailer);

        // Without a readable startxref there is no previous section for Prev to point to, so the
        // update is refused.
        var startXref = XRefLoader.FindStartXref(original.Span);
        if (startXref < 0)
        {
            throw new InvalidDataException("Incremental update requires existing startxref");
        }

        using var stream = new MemoryStream();
        stream.Write(original.Span);
        // A line break is added if the original does not end with one, so the first appended
        // object header starts on its own line.
        if (original.Length > 0 && original.Span[^1] is not (byte)'\n' and not (byte)'\r')
        {
            stream.WriteByte((byte)'\n');
        }

        // Sorting by object number lets both xref writers group runs of consecutive numbers into
        // subsections.
        var ordered = updates.OrderBy(update => update.Id.Number).ToList();
        var offsets = new Dictionary<int, long>();
        var highest = 0;
        foreach (var update in ordered)
        {
            // Offsets are taken from the stream length just before each header, so they count from
            // the start of the whole file, original included.
            offsets[update.Id.Number] = stream.Length;
            highest = Math.Max(highest, update.Id.Number);
            WriteAscii(stream, $"{update.Id.Number} {update.Id.Generation} obj\n");
            PdfObjectWriter.Write(update.Object, stream);
            WriteAscii(stream, "\nendobj\n");
        }

        // Objects of the original keep their numbers, so Size and the self entry lie above them.
        highest = (int)Math.Max(highest, GetOriginalSize(original.Span, startXref) - 1);

        // Both the xref keyword and the xref stream object begin at this offset, which the
        // footer's startxref then reports.
        var xrefOffset = stream.Length;
        if (IsXrefStreamAt(original.Span, startXref))
        {
            WriteXrefStream(stream, ordered, offsets, trailer, highest, startXref);
        }
        else
        {
            WriteTraditionalXref(stream, ordered, offsets);
            WriteTrailer(stream, trailer, highest, startXref);
        }
        WriteAscii(stream, $"startxref\n{xrefOffset}\n%%EOF\n");
        return stream.ToArray();
    }

    /// <summary>
    /// Skips whitespace at the startxref offset and reports an xref stream when a digit follows, as
    /// in an "N G obj" header, rather than the "xref" keyword.
    /// </summary>
    private static bool IsXrefStreamAt(ReadOnlySpan<byte> data, int offset)
    {
        var index = offset;
        while (index < data.Length && data[index] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n')
        {
            index++;
        }
        return index < data.Length && data[index] >= (byte)'0' && data[index] <= (byte)'9';
    }

    /// <summary>
    /// One replacement or new object, with the number and generation it is written under.
    /// </summary>
    public readonly record struct PdfUpdate(PdfObjectId Id, PdfObject Object);

    private static void WriteTraditionalXref(MemoryStream stream, List<PdfUpdate> ordered, Dictionary<int, long> offsets)
    {
        // Each entry is 20 bytes: a 10-digit offset, a space, a 5-digit generation, then " n \n"
        // marking it as in use.
        WriteAscii(stream, "xref\n");
        var index = 0;
        while (index < ordered.Count)
        {
            var start = ordered[index].Id.Number;
            var count = 1;
            // Consecutive numbers share a subsection; for example, numbers 3, 4 and 7 give headers
            // "3 2" and "7 1".
            while (index + count < ordered.Count && ordered[index + count].Id.Number == start + count)
            {
                count++;
            }

            WriteAscii(stream, $"{start} {count}\n");
            for (var item = 0; item < count; item++)
            {
                var update = ordered[index + item];
                var offset = offsets[update.Id.Number];
                WriteAscii(stream, offset.ToString("0000000000", CultureInfo.InvariantCulture));
                WriteAscii(stream, " ");
                WriteAscii(stream, update.Id.Generation.ToString("00000", CultureInfo.InvariantCulture));
                WriteAscii(stream, " n \n");
            }

            index += count;
        }
    }

    private static void WriteTrailer(MemoryStream stream, PdfDictionary trailer, int highest, int previousOffset)
    {
        // Layout keys describe the old section, so they are dropped and only document keys such as
        // Root are carried over.
        var data = new PdfDictionary();
        foreach (var (key, value) in trailer.Entries)
        {
            if (!IsXrefLayoutKey(key))
            {
                data[key] = value;
            }
        }

        // Size is one more than the highest object number, but never smaller than the old
        // trailer's Size.
        data["Size"] = new PdfInteger(Math.Max(GetTrailerSize(trailer), highest + 1L));
        data["Prev"] = new PdfInteger(previousOffset);
        WriteAscii(stream, "trailer\n");
        PdfObjectWriter.Write(data, stream);
        WriteAscii(stream, "\n");
    }

    private static bool IsXrefLayoutKey(string key)
        => key is "Type" or "Size" or "Prev" or "Index" or "W" or "F" or "Length" or "Filter" or "FFilter"
            or "DecodeParms" or "FDecodeParms" or "DL" or "XRefStm";

    private static void WriteXrefStream(
        MemoryStream stream,
        List<PdfUpdate> updates,
        Dictionary<int, long> offsets,
        PdfDictionary trailer,
        int highest,
        int previousOffset)
    {
        // The xref stream is itself an object, and it takes the first number at or above both the
        // old Size and every updated number.
        var maxObject = (int)Math.Max(GetTrailerSize(trailer), highest + 1L);
        var xrefOffset = stream.Length;
        var objectStreamEntries = updates
            .Select(update => (update.Id.Number, offsets[update.Id.Number], update.Id.Generation))
            .ToList();
        // The stream lists itself, at its own offset, so readers can locate it too.
        objectStreamEntries.Add((maxObject, xrefOffset, 0));
        objectStreamEntries.Sort(static (left, right) => left.Number.CompareTo(right.Number));

        var fieldSize = 1;
        // Finds the fewest bytes that hold xrefOffset, the largest offset present; for example,
        // 70000 needs 3, since 70000 shifted right by 24 bits is 0.
        while (fieldSize < 8 && (xrefOffset >> (8 * fieldSize)) > 0)
        {
            fieldSize++;
        }

        var raw = new List<byte>();
        var index = new PdfArray();
        var cursor = 0;
        while (cursor < objectStreamEntries.Count)
        {
            var start = objectStreamEntries[cursor].Number;
            var count = 1;
            while (cursor + count < objectStreamEntries.Count && objectStreamEntries[cursor + count].Number == start + count)
            {
                count++;
            }

            index.Add(new PdfInteger(start));
            index.Add(new PdfInteger(count));
            for (var item = 0; item < count; item++)
            {
                var (_, offset, generation) = objectStreamEntries[cursor + item];
                // Each row is type 1 (in use), then the offset big-endian in fieldSize bytes, then
                // the generation in 2 bytes, matching W.
                raw.Add(1);
                for (var shift = 8 * (fieldSize - 1); shift >= 0; shift -= 8)
                {
                    raw.Add((byte)(offset >> shift));
                }

                raw.Add((byte)(generation >> 8));
                raw.Add((byte)generation);
            }

            cursor += count;
        }

        var dictionary = new PdfDictionary();
        foreach (var (key, value) in trailer.Entries)
        {
            if (!IsXrefLayoutKey(key))
            {
                dictionary[key] = value;
            }
        }

        dictionary["Type"] = new PdfName("XRef");
        // Size must exceed the stream's own number, so it is maxObject plus one.
        dictionary["Size"] = new PdfInteger(maxObject + 1);
        dictionary["Index"] = index;
        dictionary["W"] = new PdfArray { new PdfInteger(1), new PdfInteger(fieldSize), new PdfInteger(2) };
        dictionary["Prev"] = new PdfInteger(previousOffset);

        WriteAscii(stream, $"{maxObject} 0 obj\n");
        PdfObjectWriter.Write(new PdfStream(dictionary, raw.ToArray()), stream);
        WriteAscii(stream, "\nendobj\n");
    }

    private static long GetTrailerSize(PdfDictionary trailer)
        => trailer["Size"] is PdfInteger size ? size.Value : 0L;

    /// <summary>
    /// Reads the Size of the original's last cross-reference section, or 0 if none is found.
    /// </summary>
    private static long GetOriginalSize(ReadOnlySpan<byte> data, int startXref)
    {
        // Searches forward from startXref for the first "/Size" and reads the decimal digits that
        // follow; "/Size 42" gives 42.
        var index = startXref < data.Length ? data[startXref..].IndexOf("/Size"u8) : -1;
        if (index < 0)
        {
            return 0L;
        }

        // Five skips the "/Size" token itself, and adding startXref turns the slice index back
        // into a position in data.
        index += startXref + 5;
        while (index < data.Length && data[index] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n')
        {
            index++;
        }

        var size = 0L;
        while (index < data.Length && data[index] >= (byte)'0' && data[index] <= (byte)'9')
        {
            size = (size * 10) + (data[index++] - '0');
        }

        return size;
    }

    private static void WriteAscii(Stream stream, string text)
    {
        // Each char is written as its low byte, which matches the ASCII headers and numbers passed
        // in here.
        foreach (var character in text)
        {
            stream.WriteByte((byte)character);
        }
    }
}
