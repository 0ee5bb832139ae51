using System.IO;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Structure;

/// <summary>
/// Parst cross-reference streams (PDF ab 1.5).
/// </summary>
/// <remarks>XRef-Streams sind Massendaten kleiner, rein numerischer Objekte
/// (Offsets) — ein klassischer Amplifikations-Vektor. Der Aufrufer decodiert
/// ueber <see cref="Filters.PdfStreamDecoder"/> mit gebundenem Limit; dieser
/// Parser dekodiert bewusst nicht selbst noch einmal.</remarks>
public static class XRefStreamParser
{
    /// <summary>
    /// Parst den Datenstrom eines XRef-Streams und traegt dessen Eintraege in
    /// die Tabelle ein (bestehende Eintraege bleiben erhalten, sofern sie nicht
    /// frei sind; aufgerufen wird daher <b>neueste zuerst</b>). Gibt den
    /// Stream-Dictionary zurueck (Root, Info, Encrypt, Prev).
    /// </summary>
    /// <remarks><paramref name="resolve"/> loest eine ggf. als indirekt
    /// vorliegende Dictionary-Anzahl/Groesse auf — ein <c>/W [1 2 1]</c> darf
    /// direkt stehen, ein <c>/Size 3 0 R</c> indirekt.</remarks>
    public static PdfDictionary Parse(
        PdfStream stream,
        XRefTable table,
        Func<PdfObject, PdfObject> resolve,
        long maxDecodedBytes,
        FilterRegistry? registry = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(table);

        var dict = stream.Dictionary;
        var decoded = PdfStreamDecoder.Decode(stream, resolve, registry ?? FilterRegistry.Default, maxDecodedBytes);

        // /W [w1 w2 w3] — Breiten der drei Felder in Bytes
        int[] widths = ReadWidths(dict, resolve);
        int entrySize = widths[0] + widths[1] + widths[2];
        if (entrySize <= 0)
        {
            throw new InvalidDataException("XRef-Stream: /W ergibt keine Eintraege.");
        }

        // /Index [first count first count ...] — Vorgabe: [0 Size]
        List<(long First, long Count)> index = ReadIndex(
            resolve(dict[PdfNames.Index]),
            resolve(dict[PdfNames.Size]),
            resolve);

        int pos = 0;
        foreach ((long first, long count) in index)
        {
            for (long i = 0; i < count; i++)
            {
                if (pos + entrySize > decoded.Length)
                {
                    // Datenstrom zu kurz — restliche Eintraege leer lassen
                    return dict;
                }

                // Feldbreite 0 hat die PDF-Spezifikation fest: Typ 1 (n)
                long type = widths[0] == 0 ? 1 : ReadField(decoded, ref pos, widths[0]);
                long f2 = ReadField(decoded, ref pos, widths[1]);
                long f3 = ReadField(decoded, ref pos, widths[2]);

                table.Add((int)(first + i), Create(type, f2, f3));
            }
        }

        return dict;
    }

    private static XRefEntry Create(long type, long field2, long field3)
    {
        switch (type)
        {
            case 1:
                if (field2 >= 0 && field3 >= 0 && field3 <= ushort.MaxValue)
                {
                    return XRefEntry.Normal(field2, (int)field3);
                }
                break;
            case 2:
                if (field2 >= 0 && field2 <= int.MaxValue && field3 >= 0 && field3 <= int.MaxValue)
                {
                    return XRefEntry.Compressed((int)field2, (int)field3);
                }
                break;
            default:
                // Typ 0 (f) und unbekannte Typen — zukunftssicher als frei
                return XRefEntry.Free;
        }
        throw new InvalidDataException("XRef-Stream: Feldwert ausserhalb des zulaessigen Bereichs.");
    }

    private static int[] ReadWidths(PdfDictionary dict, Func<PdfObject, PdfObject> resolve)
    {
        if (resolve(dict[PdfNames.W]) is not PdfArray wArray || wArray.Count < 3)
        {
            throw new InvalidDataException("XRef-Stream: /W fehlt oder ist unvollstaendig.");
        }

        int[] widths = new int[3];
        for (int i = 0; i < 3; i++)
        {
            if (resolve(wArray[i]) is not PdfInteger w || w.Value is < 0 or > 8)
            {
                throw new InvalidDataException($"XRef-Stream: /W[{i}] ist ungueltig.");
            }
            widths[i] = (int)w.Value;
        }
        return widths;
    }

    /// <summary>Liest big-endian mit 1..8 Bytes; Breite 0 = Wert 0.</summary>
    private static long ReadField(byte[] data, ref int pos, int width)
    {
        long value = 0;
        for (int i = 0; i < width; i++)
        {
            value = (value << 8) | data[pos++];
        }
        return value;
    }

    private static List<(long First, long Count)> ReadIndex(
        PdfObject? indexObject,
        PdfObject? sizeObject,
        Func<PdfObject, PdfObject> resolve)
    {
        if (indexObject is PdfArray array)
        {
            if (array.Count == 0 || array.Count % 2 != 0)
            {
                throw new InvalidDataException("XRef-Stream: /Index ist kein gueltiges Zahlenpaar-Array.");
            }

            List<(long, long)> pairs = new(array.Count / 2);
            for (int i = 0; i < array.Count; i += 2)
            {
                if (resolve(array[i]) is not PdfInteger first ||
                    resolve(array[i + 1]) is not PdfInteger count)
                {
                    throw new InvalidDataException("XRef-Stream: /Index-Eintrag ist keine Zahl.");
                }
                if (first.Value < 0 || count.Value < 0 || first.Value + count.Value > int.MaxValue)
                {
                    throw new InvalidDataException("XRef-Stream: /Index ausserhalb des zulaessigen Bereichs.");
                }
                pairs.Add((first.Value, count.Value));
            }
            return pairs;
        }

        // Vorgabe /Index [0 Size]
        if (sizeObject is not PdfInteger size ||
            size.Value < 0 || size.Value > int.MaxValue)
        {
            throw new InvalidDataException("XRef-Stream: /Size ausserhalb des zulaessigen Bereichs.");
        }
        return [(0, size.Value)];
    }
}
