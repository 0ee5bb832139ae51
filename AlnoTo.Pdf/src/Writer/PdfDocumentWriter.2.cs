/*
 * Serialises a list of indirect objects into a complete PDF byte array: version header, a binary
 * marker comment, every object in ascending number order, a classic cross-reference table, a
 * trailer, then startxref and the end-of-file marker. The full Write overload checks the list,
 * then writes each object while recording its byte offset in a dictionary keyed by object number;
 * WriteXRef turns those offsets into table lines and WriteTrailer takes Size from the highest
 * number. With an encryptor, every object except the one numbered like encryptDictId is written
 * through an encryption context carrying its own number and generation. The two shorter overloads
 * forward with no encryption, no document id and the default header version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Writer;

/// <summary>
/// Serialisiert ein PDF-Dokument (PDF 32000-1, Abschnitt 7.5): Header, indirekte Objekte,
/// klassische Querverweistabelle, Trailer. Mit <c>encryptor</c> werden Strings/Streams
/// ausser dem Verschluesselungs-Dictionary selbst verschluesselt.
/// Nutzung:
/// <code>var bytes = PdfDocumentWriter.Write(objects, rootId);</code>
/// </summary>
public static class PdfDocumentWriter
{
    /// <summary>
    /// Standard-PDF-Version des Kopfs.
    /// </summary>
    public const string DefaultHeaderVersion = "1.7";

    /// <summary>
    /// Kopfversion fuer PDF/X-4-Ausgaben.
    /// </summary>
    public const string PdfX4HeaderVersion = "1.6";

    /// <summary>
    /// Kopfversion fuer PDF/X-6-Ausgaben.
    /// </summary>
    public const string PdfX6HeaderVersion = "2.0";

    /// <summary>
    /// Kopfversion fuer PDF/X-1a-Ausgaben.
    /// </summary>
    public const string PdfX1aHeaderVersion = "1.4";

    /// <summary>
    /// <paramref name="infoId"/> wird in den Trailer als <c>Info</c> aufgenommen.
    /// </summary>
    public static byte[] Write(
        IReadOnlyList<(PdfObjectId Id, PdfObject Object)> objects,
        PdfObjectId rootId,
        PdfObjectId? infoId = null)
        => Write(objects, rootId, infoId, encryptor: null, encryptDictId: null);

    /// <summary>
    /// <paramref name="encryptDictId"/> ist die (unverschluesselte) Objektnummer des
    /// Verschluesselungs-Dictionary; sie wird im Trailer als <c>Encrypt</c> aufgenommen.
    /// </summary>
    public static byte[] Write(
        IReadOnlyList<(PdfObjectId Id, PdfObject Object)> objects,
        PdfObjectId rootId,
        PdfObjectId? infoId,
        IPdfEncryptor? encryptor,
        PdfObjectId? encryptDictId)
        => Write(objects, rootId, infoId, encryptor, encryptDictId, documentId: null, DefaultHeaderVersion);

    /// <summary>
    /// <paramref name="encryptDictId"/> ist die (unverschluesselte) Objektnummer des
    /// Verschluesselungs-Dictionary; sie wird im Trailer als <c>Encrypt</c> aufgenommen.
    /// </summary>
    /// <param name="documentId">
    /// Dokumentbezeichner fuer beide Elemente des Trailer-Arrays <c>ID</c>
    /// (PDF 32000-1 14.4); <c>null</c> erzeugt einen Bezeichner aus <c>Guid.NewGuid</c>.</param>
    public static byte[] Write(
        IReadOnlyList<(PdfObjectId Id, PdfObject Object)> objects,
        PdfObjectId rootId,
        PdfObjectId? infoId,
        IPdfEncryptor? encryptor,
        PdfObjectId? encryptDictId,
        ReadOnlyMemory<byte>? documentId,
        string headerVersion = DefaultHeaderVersion)
    {
        ArgumentNullException.ThrowIfNull(objects);
        ArgumentNullException.ThrowIfNull(headerVersion);
        // Root is matched by object number only, so a differing generation still passes; an empty
        // list fails here as well.
        if (objects.Count == 0 || !objects.Any(o => o.Id.Number == rootId.Number))
        {
            throw new InvalidDataException("Die Objektliste ist leer oder enthaelt das Wurzelobjekt (Root) nicht.");
        }

        // WriteXRef always adds its own entry 0 as the free-list head, so a caller object numbered
        // 0 would clash with it.
        if (objects.Any(o => o.Id.Number <= 0))
        {
            throw new InvalidDataException(
                "Objektnummern muessen >= 1 sein; 0 ist dem xref-Freilisten-Kopf vorbehalten.");
        }

        // Offsets are keyed by number, so a duplicate would keep only the later offset and break
        // the contiguous runs in the table.
        var duplicates = objects.GroupBy(o => o.Id.Number).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicates.Count > 0)
        {
            throw new InvalidDataException($"Doppelte Objektnummer(n): {string.Join(", ", duplicates)}.");
        }

        using var ms = new MemoryStream();

        WriteAscii(ms, $"%PDF-{headerVersion}\n");

        // Binaermarkierung: Kommentar mit Bytes > 127 fuer generische Werkzeuge.
        ms.WriteByte((byte)'%');
        ms.WriteByte(0xE2);
        ms.WriteByte(0xE3);
        ms.WriteByte(0xCF);
        ms.WriteByte(0xD3);
        ms.WriteByte((byte)'\n');

        // Writing in ascending order makes offsets grow with object number and lets the trailer
        // take Size from the largest number.
        var sorted = objects.OrderBy(o => o.Id.Number).ToList();
        var offsets = new Dictionary<int, long>();
        var maxNumber = 0;

        foreach (var (id, obj) in sorted)
        {
            // The offset is taken before the "N G obj" header, so the table points at the start of
            // that line.
            offsets[id.Number] = ms.Length;
            maxNumber = Math.Max(maxNumber, id.Number);
            WriteAscii(ms, $"{id.Number} {id.Generation} obj\n");
            // The encryption dictionary is matched by number only and written unencrypted, since
            // it is needed before anything else can be decrypted.
            var isEncryptDict = encryptDictId is not null && encryptDictId.Value.Number == id.Number;
            if (encryptor is not null && !isEncryptDict)
            {
                PdfObjectWriter.Write(obj, ms, new PdfObjectWriter.EncryptionContext(encryptor, id.Number, id.Generation));
            }
            else
            {
                PdfObjectWriter.Write(obj, ms);
            }

            WriteAscii(ms, "\nendobj\n");
        }

        // Recorded before writing, so startxref points at the "xref" keyword itself.
        var xrefOffset = ms.Length;
        WriteXRef(ms, sorted, offsets);
        WriteTrailer(ms, maxNumber, rootId, infoId, encryptDictId, documentId);
        // The leading newline ends the trailer dictionary line, which WriteTrailer leaves open.
        WriteAscii(ms, $"\nstartxref\n{xrefOffset}\n%%EOF\n");

        // GetBuffer can be longer than the written data, so only the first Length bytes are
        // copied.
        return [.. ms.GetBuffer().AsSpan(0, (int)ms.Length)];
    }

    private static void WriteXRef(
        MemoryStream output,
        List<(PdfObjectId Id, PdfObject Object)> sorted,
        Dictionary<int, long> offsets)
    {
        WriteAscii(output, "xref\n");

        // Ein Unterabschnitt pro zusammenhaengendem Objektnummernraum; 0 f-Eintrag am Start.
        // Eintraege ohne Offset sind freie Eintraege.
        var entries =
            new List<(int Number, int Gen, long? Offset)>
            {
                (0, 65535, null) // Freilisten-Kopf
            };
        entries.AddRange(sorted.Select(s => (s.Id.Number, s.Id.Generation, (long?)offsets[s.Id.Number])));
        // Every caller number is at least 1, so after sorting the free-list head is always first.
        entries.Sort((a, b) => a.Number.CompareTo(b.Number));

        var index = 0;
        while (index < entries.Count)
        {
            var start = entries[index].Number;
            var count = 1;
            // Consecutive numbers form one subsection: entries 0, 1, 2, 3, 7, 8 give "0 4"
            // followed by "7 2".
            while (index + count < entries.Count && entries[index + count].Number == start + count)
            {
                count++;
            }

            WriteAscii(output, $"{start} {count}\n");
            for (var k = 0; k < count; k++)
            {
                var e = entries[index + k];
                if (e.Offset is null)
                {
                    // The free head always has offset zero, generation 65535 and type f.
                    WriteAscii(output, "0000000000 65535 f \n");
                    continue;
                }

                // Each line is 20 bytes: ten-digit offset, space, five-digit generation, space,
                // type letter, space, line feed; offset 15 becomes 0000000015.
                WriteAscii(output, e.Offset.Value.ToString("D10", CultureInfo.InvariantCulture));
                WriteAscii(output, " ");
                WriteAscii(output, e.Gen.ToString("D5", CultureInfo.InvariantCulture));
                WriteAscii(output, " n \n");
            }

            index += count;
        }
    }

    private static void WriteTrailer(
        MemoryStream output,
        int maxObjectNumber,
        PdfObjectId rootId,
        PdfObjectId? infoId,
        PdfObjectId? encryptDictId,
        ReadOnlyMemory<byte>? documentId)
    {
        // Size is the highest number plus one: objects 1, 2 and 5 give Size 6, which covers entry
        // 0 and the numbers in the gap.
        var trailer = new PdfDictionary
        {
            ["Size"] = new PdfInteger(maxObjectNumber + 1),
            ["Root"] = new PdfReference(rootId)
        };

        if (infoId is not null)
        {
            trailer["Info"] = new PdfReference(infoId.Value);
        }

        if (encryptDictId is not null)
        {
            trailer["Encrypt"] = new PdfReference(encryptDictId.Value);
        }

        // Beide Elemente des Dokumentbezeichners sind gleich (PDF 32000-1 14.4).
        // null → GUID-Bytes.
        var id = documentId?.ToArray() ?? Guid.NewGuid().ToByteArray();
        // A fixed documentId gives the same ID in every run; null gives new GUID bytes on each
        // call.
        trailer["ID"] = new PdfArray
        {
            new PdfString(id, false),
            new PdfString(id, false)
        };

        WriteAscii(output, "trailer\n");
        PdfObjectWriter.Write(trailer, output);
    }

    private static void WriteAscii(Stream output, string text)
    {
        foreach (var ch in text)
        {
            // Only the low eight bits of each char are kept, so the text must be ASCII to come out
            // unchanged.
            output.WriteByte((byte)ch);
        }
    }
}
