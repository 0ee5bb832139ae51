using System.Globalization;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Writer;

/// <summary>
/// Writes a complete PDF document: header, object bodies, classic cross-reference
/// table, trailer and startxref offset. Objects are emitted in ascending number
/// order (deterministic output regardless of insertion order), per the classic
/// table format (PDF 1.7 §7.5.4 + §7.5.5).
/// </summary>
public static class PdfDocumentWriter
{
    /// <summary>
    /// The default document header version.
    /// </summary>
    public const string DefaultHeaderVersion = "1.7";

    /// <summary>
    /// The PDF/X-4 header version (ISO 15930-6): a PDF 1.6 baseline.
    /// </summary>
    public const string PdfX4HeaderVersion = "1.6";

    /// <summary>
    /// The PDF/X-6 header version (ISO 15930-9): a PDF 2.0 document identified by the
    /// <c>%PDF-2.0</c> header.
    /// </summary>
    public const string PdfX6HeaderVersion = "2.0";

    /// <summary>
    /// The PDF/X-1a header version (ISO 15930-1): a PDF 1.4 baseline.
    /// </summary>
    public const string PdfX1aHeaderVersion = "1.4";

    /// <summary>
    /// Serializes the document. <paramref name="objects"/> must each have a positive
    /// object number (gaps allowed — they split the cross-reference table into subsections);
    /// <paramref name="rootId"/> identifies the catalog; <paramref name="infoId"/> the optional
    /// document information dictionary.
    /// </summary>
    public static byte[] Write(IReadOnlyList<(PdfObjectId Id, PdfObject Value)> objects, PdfObjectId rootId, PdfObjectId? infoId = null) =>
        Write(objects, rootId, infoId, encryptor: null, encryptDictId: null, documentId: null);

    /// <summary>
    /// Serializes the document, optionally encrypting object data (PDF 1.7 §7.6).
    /// The cross-reference table and trailer are never encrypted. The trailer's
    /// <c>/Encrypt</c> reference is emitted when <paramref name="encryptDictId"/> is supplied.
    /// </summary>
    public static byte[] Write(IReadOnlyList<(PdfObjectId Id, PdfObject Value)> objects, PdfObjectId rootId, PdfObjectId? infoId, IPdfEncryptor? encryptor, PdfObjectId? encryptDictId) =>
        Write(objects, rootId, infoId, encryptor, encryptDictId, documentId: null);

    /// <summary>
    /// Serializes the document with an explicit trailer <c>/ID</c> (PDF 1.7 §14.4). The
    /// <paramref name="documentId"/> is emitted as both elements of the <c>/ID</c> array;
    /// null ⇒ a random identifier is generated. <paramref name="headerVersion"/> defaults to
    /// <see cref="DefaultHeaderVersion"/>; pass <see cref="PdfX6HeaderVersion"/> for a PDF/X-6
    /// document (<c>%PDF-2.0</c>).
    /// </summary>
    public static byte[] Write(IReadOnlyList<(PdfObjectId Id, PdfObject Value)> objects, PdfObjectId rootId, PdfObjectId? infoId, IPdfEncryptor? encryptor, PdfObjectId? encryptDictId, ReadOnlyMemory<byte>? documentId, string headerVersion = PdfDocumentWriter.DefaultHeaderVersion)
    {
        ArgumentNullException.ThrowIfNull(objects);
        ArgumentNullException.ThrowIfNull(headerVersion);

        // Only object numbers are compared, so a root id with a different generation still passes.
        // An empty list always fails here.
        if (objects.Count == 0 || !objects.Any(o => o.Id.Number == rootId.Number))
        {
            throw new InvalidDataException("The document objects must include the catalog (root) object.");
        }

        // Number 0 is taken by the free-list head that WriteXref always adds, so a caller object 0
        // would collide with it in the table.
        if (objects.Any(o => o.Id.Number <= 0))
        {
            throw new InvalidDataException("Object numbers must be positive.");
        }

        // A repeated number would overwrite its offset and appear twice in the xref table, so it
        // is rejected before any bytes are written.
        var duplicates = objects.GroupBy(o => o.Id.Number)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();

        if (duplicates.Count > 0)
        {
            throw new InvalidDataException("Duplicate object number(s): " + string.Join(", ", duplicates) + ".");
        }

        using var output = new MemoryStream();

        // A valid header is "%PDF-" + version; the post-header binary comment guarantees
        // byte-oriented readers keep the file intact.
        WriteAscii(output, "%PDF-" + headerVersion + "\n");
        // All four middle bytes are above 0x7F, which marks the file as binary content.
        output.WriteByte((byte)'%');
        output.WriteByte(0xE2);
        output.WriteByte(0xE3);
        output.WriteByte(0xCF);
        output.WriteByte(0xD3);
        output.WriteByte((byte)'\n');

        var sorted = objects.OrderBy(o => o.Id.Number).ToList();
        var offsets = new Dictionary<int, long>();
        var maxNumber = 0;

        foreach (var (id, value) in sorted)
        {
            // The xref entry must point at the first byte of the "N G obj" line, so the offset is
            // taken before that line is written.
            offsets[id.Number] = output.Length;
            maxNumber = Math.Max(maxNumber, id.Number);

            WriteAscii(output, $"{id.Number} {id.Generation} obj\n");
            // Matched by number only, like the root check above.
            var isEncryptDict = encryptDictId.HasValue && encryptDictId.Value.Number == id.Number;

            if (encryptor is not null && !isEncryptDict)
            {
                // The context carries this object's own number and generation, which the encryptor
                // receives for each object.
                PdfObjectWriter.WriteObject(value, output, new PdfObjectWriter.EncryptionContext(encryptor, id.Number, id.Generation));
            }
            else
            {
                // The encryption dictionary itself is never encrypted.
                PdfObjectWriter.Write(value, output);
            }

            WriteAscii(output, "\nendobj\n");
        }

        // startxref must hold the offset of the "xref" keyword itself, so it is captured before
        // WriteXref runs.
        var xrefOffset = output.Length;
        WriteXref(output, sorted, offsets);
        WriteTrailer(output, maxNumber, rootId, infoId, encryptDictId, documentId);

        WriteAscii(output, $"startxref\n{xrefOffset}\n%%EOF\n");
        return output.ToArray();
    }

    private static void WriteXref(MemoryStream output, List<(PdfObjectId Id, PdfObject Value)> sorted, Dictionary<int, long> offsets)
    {
        // Entries must be grouped by contiguous subsections with ascending object
        // numbers; a sentinel (gen 65535, free) always heads object 0 (ISO 32000-1/2 §7.5.4).
        WriteAscii(output, "xref\n");

        // Caller numbers are all positive, so this entry always sorts first and starts the first
        // subsection at 0.
        var entries = new List<(int Number, int Generation, long? Offset)>
        {
            (0, 65535, null)
        };

        entries.AddRange(sorted.Select(s => (s.Id.Number, s.Id.Generation, (long?)offsets[s.Id.Number])));
        entries.Sort((a, b) => a.Number.CompareTo(b.Number));

        var index = 0;

        while (index < entries.Count)
        {
            var start = entries[index].Number;
            var count = 1;

            // Extends the run while numbers stay consecutive. For example, 0,1,2,5,6 gives a "0 3"
            // subsection and a "5 2" subsection.
            while (index + count < entries.Count && entries[index + count].Number == start + count)
            {
                count++;
            }

            WriteAscii(output, $"{start} {count}\n");

            for (var k = 0; k < count; k++)
            {
                var entry = entries[index + k];

                if (entry.Offset is null)
                {
                    // Free entry: "<next free> 65535 f" with an explicit 20-byte EOL.
                    WriteAscii(output, "0000000000 65535 f \n");
                    continue;
                }

                // Each in-use entry is also 20 bytes. For example, offset 15 with generation 0
                // becomes "0000000015 00000 n \n".
                WriteAscii(output,
                    entry.Offset.Value.ToString("D10", CultureInfo.InvariantCulture) + " " +
                    entry.Generation.ToString("D5", CultureInfo.InvariantCulture) + " n \n");
            }

            index += count;
        }
    }

    private static void WriteTrailer(MemoryStream output, int size, PdfObjectId rootId, PdfObjectId? infoId, PdfObjectId? encryptDictId, ReadOnlyMemory<byte>? documentId)
    {
        // Size is the highest number plus one, not the object count. For example, objects 1, 2 and
        // 5 give Size 6, which covers the gap entries.
        var trailer = new PdfDictionary
        {
            ["Size"] = new PdfInteger(size + 1),
            ["Root"] = new PdfReference(rootId)
        };

        if (infoId is { } id)
        {
            trailer["Info"] = new PdfReference(id);
        }

        if (encryptDictId is { } encrypt)
        {
            // The trailer is never encrypted.
            trailer["Encrypt"] = new PdfReference(encrypt);
        }

        // A file identifier: same value in both elements for a newly-generated document
        // (PDF 1.7 §14.4; ISO 32000-2:2020 §14.4). The identifier is supplied by the caller
        // or, when absent, a random 128-bit value.
        var firstId = (documentId ?? Guid.NewGuid().ToByteArray()).ToArray();
        trailer["ID"] = new PdfArray { new PdfString(firstId, hexadecimal: false), new PdfString(firstId, hexadecimal: false) };

        WriteAscii(output, "trailer\n");
        PdfObjectWriter.Write(trailer, output);
    }

    /// <summary>
    /// Each char is cut to its low byte, so text must be ASCII. This includes the caller's header
    /// version.
    /// </summary>
    private static void WriteAscii(Stream stream, string text)
    {
        foreach (var ch in text)
        {
            stream.WriteByte((byte)ch);
        }
    }
}
