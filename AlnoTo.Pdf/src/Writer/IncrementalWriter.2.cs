using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Writer;

/// <summary>
/// Inkrementelles Update (PDF 32000-1 7.5.6): haengt neue/geaenderte Objekte als
/// Anhaengung ANS ORIGINAL an — Original bleibt byteidentisch. Unveraenderte
/// referenzierte Objekte bleiben in der alten xref-Sektion erreichbar.
/// </summary>
public static class IncrementalWriter
{
    /// <param name="updates">Geaenderte/neue indirekte Objekte (eindeutige Nummern).</param>
    /// <param name="trailer">Update-Trailer: mind. <c>Root</c>; <c>Size</c>/<c>Prev</c> werden gesetzt.</param>
    public static byte[] AppendUpdate(
        ReadOnlyMemory<byte> original,
        IReadOnlyList<PdfUpdate> updates,
        PdfDictionary trailer)
    {
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(trailer);

        // The previous startxref value becomes /Prev of the new section. Readers follow it back to
        // the original cross-reference data, which still locates every unchanged object.
        var startXref = XRefLoader.FindStartXref(original.Span);
        if (startXref < 0)
        {
            throw new InvalidDataException("Kein 'startxref' im Original gefunden.");
        }

        using var ms = new MemoryStream();
        // The original is copied unchanged first. Every offset recorded below is therefore
        // absolute in the combined file, and the original bytes stay identical.
        ms.Write(original.Span);

        // Nach der Original-EOF-Markierung einen Zeilenumbruch sicherstellen.
        if (original.Length > 0 && original.Span[^1] is not ((byte)'\n' or (byte)'\r'))
        {
            // Without this newline, the first "N G obj" header would continue the original's last
            // line.
            ms.WriteByte((byte)'\n');
        }

        // Sorting by number lets consecutive numbers share one subsection. For example, updates 3,
        // 4, 5 and 9 give the subsections "3 3" and "9 1".
        var sorted = updates.OrderBy(u => u.Id.Number).ToList();
        var offsets = new Dictionary<int, long>();
        var maxNumber = 0;

        foreach (var u in sorted)
        {
            offsets[u.Id.Number] = ms.Length;
            maxNumber = Math.Max(maxNumber, u.Id.Number);
            WriteAscii(ms, $"{u.Id.Number} {u.Id.Generation} obj\n");
            PdfObjectWriter.Write(u.Object, ms);
            WriteAscii(ms, "\nendobj\n");
        }

        // Objects of the original keep their numbers, so Size and the self entry lie above them.
        maxNumber = (int)Math.Max(maxNumber, OriginalSize(original.Span, startXref) - 1);

        // This offset points at the xref keyword or at the xref stream object, and the new
        // startxref names it.
        var xrefOffset = ms.Length;
        // Originale mit xref-Stream (PDF 32000-1 7.5.8) erhalten die Update-xref als
        // cross-reference STREAM; Originale mit klassischer xref-Tabelle bleiben auf dem
        // klassischen Pfad.
        if (EndsInXRefStream(original.Span, startXref))
        {
            WriteXRefStream(ms, sorted, offsets, trailer, maxNumber, startXref);
        }
        else
        {
            WriteXRef(ms, sorted, offsets);
            WriteTrailer(ms, trailer, maxNumber, startXref);
        }

        WriteAscii(ms, $"startxref\n{xrefOffset}\n%%EOF\n");

        // GetBuffer returns the whole internal buffer including unused capacity, so only the first
        // Length bytes are copied out.
        return [.. ms.GetBuffer().AsSpan(0, (int)ms.Length)];
    }

    /// <summary>
    /// Prueft, ob das Original am <c>startxref</c>-Offset einen xref-Stream (Objekt
    /// <c>N G obj</c>) statt einer klassischen <c>xref</c>-Tabelle aufweist.
    /// </summary>
    private static bool EndsInXRefStream(ReadOnlySpan<byte> original, int startXref)
    {
        // A classic section begins with the keyword xref, and an xref stream begins with the
        // digits of "N G obj". Only the first byte after leading whitespace decides.
        var pos = startXref;
        while (pos < original.Length && original[pos] is (byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' ')
        {
            pos++;
        }

        return pos < original.Length && original[pos] is >= (byte)'0' and <= (byte)'9';
    }

    /// <summary>
    /// Update-xref als cross-reference STREAM (PDF 32000-1 7.5.8) fuer xref-Stream-
    /// Altdokumente: Eintraege + ihr eigener Selbsteintrag, kompakte Spaltenbreiten
    /// (Type 1).
    /// </summary>
    private static void WriteXRefStream(
        MemoryStream output,
        List<PdfUpdate> sorted,
        Dictionary<int, long> offsets,
        PdfDictionary trailer,
        int maxObjectNumber,
        int previousStartXref)
    {
        // Selbsteintrag (PDF 32000-1 7.5.8.2): erhaelt die Nummer hinter der groesseren
        // von Trailer-Size und hoechster geschriebener Objektnummer.
        var newSize = (int)Math.Max(SizeOf(trailer), maxObjectNumber + 1L);
        // The self entry's offset is the start of its own object header, which is written at this
        // position further down.
        var xrefOffset = output.Length;

        // Nur tatsaechlich geschriebene Objekte (Type 1) + Selbsteintrag; unveraenderte
        // Objekte bleiben ueber ihre Original-xref-Sektionen via /Prev-Kette erreichbar.
        var entries = sorted.Select(u => (Num: u.Id.Number, Offset: offsets[u.Id.Number], u.Id.Generation))
                            .ToList();
        entries.Add((newSize, xrefOffset, 0)); // Selbsteintrag (Type 1 = n)
        entries.Sort((a, b) => a.Num.CompareTo(b.Num));

        var maxOffset = entries.Count == 0 ? 0L : entries.Max(e => e.Offset);
        var offsetWidth = 1;
        // The offset column is as narrow as the largest offset allows, at most 8 bytes. For
        // example, 70000 needs 3 bytes, because 70000 shifted right by 16 is still 1.
        while (offsetWidth < 8 && (maxOffset >> (8 * offsetWidth)) > 0)
        {
            offsetWidth++;
        }

        // Generations take 2 big-endian bytes, covering 0 to 65535.
        const int genWidth = 2;
        var payload = new List<byte>();
        var index = new PdfArray();
        var cursor = 0;
        while (cursor < entries.Count)
        {
            var start = entries[cursor].Num;
            var count = 1;
            while (cursor + count < entries.Count && entries[cursor + count].Num == start + count)
            {
                count++;
            }

            index.Add(new PdfInteger(start));
            index.Add(new PdfInteger(count));
            for (var k = 0; k < count; k++)
            {
                var (_, offset, generation) = entries[cursor + k];
                payload.Add(1); // Type 1: in-Datei
                // Each offset is written big-endian in exactly offsetWidth bytes, matching the
                // middle value of W.
                for (var bit = 8 * (offsetWidth - 1); bit >= 0; bit -= 8)
                {
                    payload.Add((byte)(offset >> bit));
                }

                payload.Add((byte)(generation >> 8));
                payload.Add((byte)generation);
            }

            cursor += count;
        }

        var xrefDict = new PdfDictionary();
        // Keys that describe a stream encoding or are recomputed here are dropped. A copied W or
        // Index would misdescribe this payload.
        foreach (var (key, value) in trailer.Entries)
        {
            if (!IsStructuralKey(key))
            {
                xrefDict[key] = value;
            }
        }

        xrefDict["Type"] = new PdfName("XRef");
        // For example, trailer Size 10 and highest written number 12 put the self entry at 13 and
        // give Size 14.
        xrefDict["Size"] = new PdfInteger(newSize + 1); // Selbsteintrag liegt bereits bei newSize
        xrefDict["Index"] = index;
        xrefDict["W"] = new PdfArray { new PdfInteger(1), new PdfInteger(offsetWidth), new PdfInteger(genWidth) };
        xrefDict["Prev"] = new PdfInteger(previousStartXref);

        WriteAscii(output, $"{newSize} 0 obj\n");
        PdfObjectWriter.Write(new PdfStream(xrefDict, payload.ToArray()), output);
        WriteAscii(output, "\nendobj\n");
    }

    /// <summary>
    /// Nicht zu uebernehmende Trailer-/Stream-Schluessel: werden hier neu gesetzt oder
    /// gehoeren zu den Stream-Parametern.
    /// </summary>
    private static bool IsStructuralKey(string key) => key is "Size" or "Prev" or "Type" or "XRefStm"
        or "FFilter" or "Length" or "Filter" or "DecodeParms" or "Index" or "FDecodeParms"
        or "DL" or "F" or "W";

    private static void WriteXRef(MemoryStream output, List<PdfUpdate> sorted, Dictionary<int, long> offsets)
    {
        WriteAscii(output, "xref\n");

        var index = 0;
        while (index < sorted.Count)
        {
            // Zusammenhaengende Objektnummernsektion bilden.
            var start = sorted[index].Id.Number;
            var count = 1;
            while (index + count < sorted.Count && sorted[index + count].Id.Number == start + count)
            {
                count++;
            }

            WriteAscii(output, $"{start} {count}\n");
            for (var k = 0; k < count; k++)
            {
                var update = sorted[index + k];
                var offset = offsets[update.Id.Number];
                WriteAscii(output, offset.ToString("D10", CultureInfo.InvariantCulture));
                WriteAscii(output, " ");
                WriteAscii(output, update.Id.Generation.ToString("D5", CultureInfo.InvariantCulture));
                WriteAscii(output, " n \n");
            }

            index += count;
        }
    }

    private static void WriteTrailer(
        MemoryStream output,
        PdfDictionary trailer,
        int maxObjectNumber,
        int previousStartXref)
    {
        var updateTrailer = new PdfDictionary();
        foreach (var (key, value) in trailer.Entries)
        {
            if (!IsStructuralKey(key))
            {
                updateTrailer[key] = value;
            }
        }

        // Size muss alle bis dahin bekannten Objektnummern decken.
        var previousSize = SizeOf(trailer);
        // For example, previous Size 10 with updates up to 12 gives 13, while updates only to
        // objects 3 and 7 keep 10.
        updateTrailer["Size"] = new PdfInteger(Math.Max(previousSize, maxObjectNumber + 1));
        // Prev links this section to the previous one, so objects not in this update are still
        // looked up there.
        updateTrailer["Prev"] = new PdfInteger(previousStartXref);

        WriteAscii(output, "trailer\n");
        PdfObjectWriter.Write(updateTrailer, output);
        WriteAscii(output, "\n");
    }

    /// <summary>
    /// A missing or non-integer Size counts as 0, so the new Size then comes only from the highest
    /// written number.
    /// </summary>
    private static long SizeOf(PdfDictionary trailer)
        => trailer["Size"] is PdfInteger size ? size.Value : 0;

    /// <summary>
    /// Reads the Size of the original's last cross-reference section, or 0 if none is found.
    /// </summary>
    private static long OriginalSize(ReadOnlySpan<byte> original, int startXref)
    {
        var at = startXref < original.Length ? original[startXref..].IndexOf("/Size"u8) : -1;
        if (at < 0)
        {
            return 0;
        }

        var pos = startXref + at + 5;
        while (pos < original.Length && original[pos] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n')
        {
            pos++;
        }

        long value = 0;
        while (pos < original.Length && original[pos] is >= (byte)'0' and <= (byte)'9')
        {
            value = (value * 10) + (original[pos] - '0');
            pos++;
        }

        return value;
    }

    private static void WriteAscii(Stream output, string text)
    {
        foreach (var ch in text)
        {
            // Each char becomes one byte, which holds for the ASCII keywords and digits passed in
            // here.
            output.WriteByte((byte)ch);
        }
    }

    /// <summary>
    /// Ein geaendertes oder neues indirektes Objekt fuer <see cref="AppendUpdate"/>.
    /// </summary>
    public readonly record struct PdfUpdate(PdfObjectId Id, PdfObject Object);
}
