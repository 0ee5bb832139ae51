/*
 * Reads and writes JBIG2 symbol dictionary segments that use arithmetic coding, either as plain
 * bitmaps or as refinements of reference symbols. DecodeSegment parses the header (flags, AT pixel
 * bytes, exported count and new count). It then hands the remaining bytes to one MqDecoder, which
 * Decode or DecodeRefined reads first and the export-run reader reads afterwards.
 * EncodeSegmentData and EncodeRefinedSegmentData write the same layout in the same order through
 * one MqEncoder, and EncodeExportFlags produces the runs. Heights are delta-coded across height
 * classes, widths restart from zero in each class, and an OOB (null) width ends a class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Imaging;

/// <summary>
/// Das Symbol-Dictionary (ISO/IEC 14492:2001, 6.5): eine Menge kleiner
/// Bitmaps, die der Textbereich aufruft.
///
/// Huffman-kodierte Woerterbuecher werden hier nicht gelesen.
/// </summary>
public static class Jbig2SymbolDictionary
{
    /// <summary>
    /// Dekodiert die Symbolbitmaps (ISO/IEC 14492:2001, 6.5.5, 6.5.8,
    /// 6.5.9): Hoehen- und Breitenklassen sind inkrementell, ein OOB in der
    /// Breitenklasse beendet die Hoehenklasse.
    /// </summary>
    public static IReadOnlyList<Jbig2Bitmap> Decode(
        MqDecoder decoder, int numNewSymbols,
        int template, sbyte[] atX, sbyte[] atY)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        ArgumentOutOfRangeException.ThrowIfNegative(numNewSymbols);
        // One context table of 2^n entries (n being the template length) is shared by every symbol
        // bitmap of this call, so contexts keep adapting from symbol to symbol exactly as Encode
        // does with its own table.
        var vorlage = Jbig2GenericRegion.BuildTemplateFor(template, atX, atY);
        var codeTabelle = new int[1 << vorlage.Length];
        // Heights and widths use separate integer decoders, each with its own adaptive state,
        // matching the separate hoeheCtx and breiteCtx arrays in Encode.
        var hoeheDec = new Jbig2ArithIntDecoder();
        var breiteDec = new Jbig2ArithIntDecoder();

        var symbole = new List<Jbig2Bitmap>(numNewSymbols);
        var ht = 0;
        // With numNewSymbols of zero the loop never runs and nothing is read from the decoder.
        while (symbole.Count < numNewSymbols)
        {
            // Once decoder.LiestNurNochErfundeneDaten is set, decoding stops with
            // InvalidDataException, and no further height class is started.
            if (decoder.LiestNurNochErfundeneDaten)
                throw new InvalidDataException(
                    $"Symbol-Dictionary: die Daten enden vor den angekuendigten {numNewSymbols} Symbolen.");
            // A null result is an OOB, which is legal only in the width stream; here it is
            // rejected.
            var hoeheDelta = hoeheDec.Decode(decoder)
                ?? throw new InvalidDataException("Symbol-Dictionary: unerwartetes OOB bei der Hoehe.");
            // Height deltas accumulate across classes: deltas 8 then 3 give classes of height 8
            // and 11. A negative delta is allowed as long as the result stays in 1..65536.
            ht += hoeheDelta;
            if (ht is <= 0 or > 65536)
                throw new InvalidDataException(
                    $"Symbol-Dictionary: ungueltige Hoehenklasse {ht}.");

            var sw = 0;  // SWIDTH wird je Hoehenklasse bei null begonnen
            // The loop runs until the width decoder returns OOB. In a class of height 10, the
            // deltas 5, 2 and then OOB give two symbols, 5 and 7 wide.
            while (breiteDec.Decode(decoder) is { } breiteDelta)
            {
                sw += breiteDelta;
                if (sw is <= 0 or > 65536)
                    throw new InvalidDataException(
                        $"Symbol-Dictionary: ungueltige Symbolbreite {sw}.");
                // Checked after the width is read but before its bitmap, so a surplus symbol
                // inside a class fails before any more bitmap data is consumed.
                if (symbole.Count >= numNewSymbols)
                    throw new InvalidDataException(
                        "Symbol-Dictionary: mehr Symbole als angekuendigt.");
                if (decoder.LiestNurNochErfundeneDaten)
                    throw new InvalidDataException(
                        $"Symbol-Dictionary: die Daten enden vor den angekuendigten {numNewSymbols} Symbolen.");

                symbole.Add(Jbig2GenericRegion.DecodeBitmap(
                    decoder, sw, ht, vorlage, codeTabelle));
            }
        }
        return symbole;
    }

    /// <summary>
    /// Liest die (Data-)Bytes eines Symbol-Dictionary-Segments
    /// (ISO/IEC 14492:2001, 7.4.2): Kopf, Symbolbitmaps (einfach oder mit
    /// Verfeinerung) und die Export-Flags ueber Eingabe- und neue Symbole.
    /// Liefert die exportierten Symbole.
    /// </summary>
    public static IReadOnlyList<Jbig2Bitmap> DecodeSegment(
        ReadOnlySpan<byte> data, IReadOnlyList<Jbig2Bitmap> inputSymbols)
    {
        ArgumentNullException.ThrowIfNull(inputSymbols);
        if (data.Length < 2)
            throw new InvalidDataException("Symbol-Dictionary-Segment: Flags fehlen.");
        // The flags are a big-endian 16-bit value. Bit 0 selects Huffman coding, bit 1 selects
        // refinement, bits 10–11 hold the generic template and bit 12 holds the refinement
        // template.
        var flags = data[0] << 8 | data[1];
        var p = 2;
        if ((flags & 1) != 0)
            throw new NotSupportedException(
                "Huffman-kodiertes Symbol-Dictionary noch nicht unterstuetzt.");
        var verfeinert = (flags & 2) != 0;
        var refinementTemplate = flags >> 12 & 1;
        if (verfeinert && refinementTemplate != 1)
            throw new NotSupportedException(
                "Verfeinerungs-Woerterbuch mit GR-Template 0 noch nicht unterstuetzt.");
        var template = flags >> 10 & 3;
        // Template 0 carries four AT pixel pairs and the other templates one. The header therefore
        // needs 2 bytes per pair plus 8 for the two counts, so template 0 requires at least 2 + 8
        // + 8 = 18 bytes.
        var atAnzahl = template == 0 ? 4 : 1;
        if ((long)p + atAnzahl * 2 + 8L > data.Length)
            throw new InvalidDataException("Symbol-Dictionary-Segment: Kopf unvollstaendig.");

        var atX = new sbyte[atAnzahl];
        var atY = new sbyte[atAnzahl];
        for (var i = 0; i < atAnzahl; i++)
        {
            atX[i] = (sbyte)data[p++];
            atY[i] = (sbyte)data[p++];
        }
        var exportiert = ReadU32(data, ref p);
        var neuAnzahl = ReadU32(data, ref p);
        // Both counts are capped before the int casts and list capacities below, so a value near
        // 2^32 cannot turn into a negative int.
        if (neuAnzahl > 1048576L || exportiert > 1048576L)
            throw new InvalidDataException("Symbol-Dictionary-Segment: unsinnige Symbolzahl.");

        // Symbol bitmaps and export flags share this single arithmetic stream, so the export flags
        // can only be read after every symbol has been decoded.
        var decoder = new MqDecoder(data.Slice(p).ToArray());
        var neu = verfeinert
            ? DecodeRefined(decoder, (int)neuAnzahl, inputSymbols, refinementTemplate)
            : Decode(decoder, (int)neuAnzahl, template, atX, atY);

        // Input symbols come first and new ones after them; the export runs walk this combined
        // order.
        var alle = new List<Jbig2Bitmap>(inputSymbols.Count + neu.Count);
        alle.AddRange(inputSymbols);
        alle.AddRange(neu);

        // Export-Flags als abwechselnde Lauflaengen, beginnend mit "nicht exportiert"
        var exDec = new Jbig2ArithIntDecoder();
        var ausgabe = new List<Jbig2Bitmap>();
        // The runs alternate and start with not exported. With 3 input and 2 new symbols, the runs
        // 3 and 2 skip the inputs and export both new symbols. A first run of 0 lets the sequence
        // start with exported symbols.
        var exportFlag = false;
        var index = 0;
        var runden = 0;
        while (index < alle.Count)
        {
            // Zero-length runs do not advance index, so this bound of alle.Count + 16 rounds stops
            // a stream that keeps producing them.
            if (++runden > alle.Count + 16)
                throw new InvalidDataException(
                    "Symbol-Dictionary-Segment: Export-Flags terminieren nicht.");
            var lauf = exDec.Decode(decoder);
            if (lauf is not { } laenge || laenge < 0)
                throw new InvalidDataException(
                    "Symbol-Dictionary-Segment: ungueltige Export-Lauflaenge.");
            // A run longer than the symbols left is cut off by the index < alle.Count test.
            for (var k = 0; k < laenge && index < alle.Count; index++, k++)
                if (exportFlag)
                    ausgabe.Add(alle[index]);
            exportFlag = !exportFlag;
        }
        // The decoded export set must match the exported count given in the header.
        if (ausgabe.Count != exportiert)
            throw new InvalidDataException(
                $"Symbol-Dictionary-Segment: {ausgabe.Count} exportiert, aber {exportiert} angekuendigt.");
        return ausgabe;
    }

    /// <summary>
    /// Kodiert die (Data-)Bytes eines Intermediate-Dictionary-Segments
    /// (ISO/IEC 14492:2001, 7.4.2, 7.4.2.2): Kopf, sodann — frisch begonnenem
    /// arithmetischen Strom — die Symbolbitmaps je Hoehenklasse nach
    /// aufsteigender Breite und die Export-Flags ueber alle eingegebenen
    /// plus alle neuen Symbole.
    /// </summary>
    public static byte[] EncodeSegmentData(
        IReadOnlyList<(Jbig2Bitmap Bitmap, bool Exported)> newSymbols,
        int template, sbyte[] atX, sbyte[] atY,
        bool[] inputExported)
    {
        ArgumentNullException.ThrowIfNull(newSymbols);
        ArgumentNullException.ThrowIfNull(inputExported);
        // sortiert wie am Empfang erwartet (7.4.2.2 in Verbindung mit 6.5.5)
        var neu = newSymbols.OrderBy(s => s.Bitmap.Height).ThenBy(s => s.Bitmap.Width).ToList();
        // The header count counts every true flag among the input symbols plus every new symbol
        // marked exported.
        var exportiert = inputExported.Count(b => b) + neu.Count(s => s.Exported);

        var data = new List<byte>();
        // Bits 0 and 1 stay clear, so DecodeSegment takes its plain Decode path. For it to read
        // the header correctly, atX must hold four entries for template 0 and one otherwise.
        var flags = template << 10; // ohne RTEMPLATE-Bits
        data.Add((byte)(flags >> 8));
        data.Add((byte)flags);
        // The loop length comes from atX alone, so atY needs at least as many entries.
        for (var i = 0; i < atX.Length; i++)
        {
            data.Add((byte)atX[i]);
            data.Add((byte)atY[i]);
        }
        AddU32(data, (uint)exportiert);
        AddU32(data, (uint)neu.Count);

        var encoder = new MqEncoder();
        // Symbols must be coded before the export flags, and both before FinishWithMarker, to
        // match the reading order in DecodeSegment.
        Encode(encoder, neu.Select(s => s.Bitmap).ToList(), template, atX, atY);
        EncodeExportFlags(encoder, inputExported.Concat(neu.Select(s => s.Exported)).ToArray());
        data.AddRange(Jbig2Encoder.FinishWithMarker(encoder));
        return data.ToArray();
    }

    /// <summary>
    /// Reads a big-endian 32-bit value and advances p by four. The uint cast keeps values of 2^31
    /// and above positive in the long; for example, the bytes 00 00 01 00 give 256.
    /// </summary>
    private static long ReadU32(ReadOnlySpan<byte> data, ref int p)
    {
        if (p + 4L > data.Length)
            throw new InvalidDataException("Symbol-Dictionary-Segment: Zahl unvollstaendig.");
        long v = (uint)(data[p] << 24 | data[p + 1] << 16 | data[p + 2] << 8 | data[p + 3]);
        p += 4;
        return v;
    }

    /// <summary>
    /// Big-endian counterpart of ReadU32, appending four bytes.
    /// </summary>
    private static void AddU32(List<byte> l, uint v)
    {
        l.Add((byte)(v >> 24)); l.Add((byte)(v >> 16));
        l.Add((byte)(v >> 8)); l.Add((byte)v);
    }

    /// <summary>
    /// Mirror of Decode. Sorting groups symbols by height; each class writes its height delta from
    /// the previous class, then width deltas starting at zero, then an OOB. Heights 5, 5, 8 with
    /// widths 3, 6, 4 produce height 5, widths 3 and 3, OOB, then height 3, width 4, OOB.
    /// </summary>
    public static void Encode(
        MqEncoder encoder, IReadOnlyList<Jbig2Bitmap> symbols,
        int template, sbyte[] atX, sbyte[] atY)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(symbols);
        var vorlage = Jbig2GenericRegion.BuildTemplateFor(template, atX, atY);
        var codeTabelle = new int[1 << vorlage.Length];
        // These 512-entry context arrays carry integer coder state across all classes, in the same
        // way the decoder objects do in Decode.
        var hoeheCtx = new int[512];
        var breiteCtx = new int[512];

        var sortierte = symbols.OrderBy(s => s.Height).ThenBy(s => s.Width).ToList();
        var ht = 0;
        var i = 0;
        while (i < sortierte.Count)
        {
            var hoehe = sortierte[i].Height;
            Jbig2ArithIntCoder.Encode(encoder, hoeheCtx, hoehe - ht);
            ht = hoehe;
            var sw = 0;
            while (i < sortierte.Count && sortierte[i].Height == hoehe)
            {
                var symbol = sortierte[i++];
                Jbig2ArithIntCoder.Encode(encoder, breiteCtx, symbol.Width - sw);
                sw = symbol.Width;
                Jbig2GenericRegion.EncodeBitmap(encoder, symbol, vorlage, codeTabelle);
            }
            Jbig2ArithIntCoder.Encode(encoder, breiteCtx, null);
        }
    }

    /// <summary>
    /// Codelaenge des Symbolcodes (ISO/IEC 14492:2001, 6.5.8.2.3): die
    /// kleinste Ganzzahl, deren Zweierpotenz die Zahl der Symbole nicht
    /// unterschreitet, und nicht weniger als ein Bit.
    /// </summary>
    public static int SymbolCodeLength(int symbolCount)
    {
        // Finds the smallest bits with 2^bits >= symbolCount: 5 symbols need 3 bits, 8 also need
        // 3, and 9 need 4. Counts of 0 and 1 give 0 bits, which Math.Max raises to 1.
        var bits = 0;
        while (1 << bits < symbolCount)
            bits++;
        return Math.Max(1, bits);
    }

    /// <summary>
    /// Wortfolge des Symbol-Dictionary mit Verfeinerung (ISO/IEC 14492:2001,
    /// 6.5.8): Hoehen- und Breitenklasse folgen der einfachen
    /// Woerterbuch-Wortfolge. Je Symbol folgen REFAGGNINST (nur 1 wird
    /// gelesen), ein Kennindex in die Vereinigung aus Eingabesymbolen und
    /// bereits dekodierten neuen Symbolen sowie die Verschiebungen RDX und
    /// RDY; das so bezeichnete Symbol dient der Verfeinerung als Referenz.
    /// </summary>
    public static IReadOnlyList<Jbig2Bitmap> DecodeRefined(
        MqDecoder decoder, int numNewSymbols,
        IReadOnlyList<Jbig2Bitmap> inputSymbols, int refinementTemplate)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        ArgumentNullException.ThrowIfNull(inputSymbols);
        ArgumentOutOfRangeException.ThrowIfNegative(numNewSymbols);
        if (refinementTemplate != 1)
            throw new NotSupportedException(
                "Im Woerterbuch mit Verfeinerung wird nur GR-Template 1 gelesen.");

        // The code length covers input plus new symbols, so EncodeRefinedSegmentData must use the
        // same total or the symbol ids lose sync.
        var iaidLen = SymbolCodeLength(inputSymbols.Count + numNewSymbols);
        var hoeheDec = new Jbig2ArithIntDecoder();
        var breiteDec = new Jbig2ArithIntDecoder();
        var kaidDec = new Jbig2ArithIntDecoder();    // REFAGGNINST
        var dxDec = new Jbig2ArithIntDecoder();      // RDX
        var dyDec = new Jbig2ArithIntDecoder();      // RDY
        var codeDec = new Jbig2ArithIaidDecoder(iaidLen);
        // The 1024-entry refinement context table persists across all symbols of this call; the
        // encoder passes its 1024-entry scratch array the same way.
        var refinementTable = new int[1 << 10];      // Verfeinerung mit Template 1

        // Each decoded symbol is appended here as well, so later ids can refer to input symbols or
        // to new symbols decoded earlier.
        var verfuegbar = new List<Jbig2Bitmap>(inputSymbols.Count + numNewSymbols);
        verfuegbar.AddRange(inputSymbols);           // Eingabesymbole gehen voran
        var symbole = new List<Jbig2Bitmap>(numNewSymbols);
        var ht = 0;
        while (symbole.Count < numNewSymbols)
        {
            if (decoder.LiestNurNochErfundeneDaten)
                throw new InvalidDataException(
                    $"Verfeinerungs-Woerterbuch: die Daten enden vor den angekuendigten {numNewSymbols} Symbolen.");
            var hoeheDelta = hoeheDec.Decode(decoder)
                ?? throw new InvalidDataException(
                    "Verfeinerungs-Woerterbuch: unerwartetes OOB bei der Hoehe.");
            ht += hoeheDelta;
            if (ht is <= 0 or > 65536)
                throw new InvalidDataException(
                    $"Verfeinerungs-Woerterbuch: ungueltige Hoehenklasse {ht}.");

            var sw = 0;  // SWIDTH wird je Hoehenklasse bei null begonnen
            while (breiteDec.Decode(decoder) is { } breiteDelta)
            {
                sw += breiteDelta;
                if (sw is <= 0 or > 65536)
                    throw new InvalidDataException(
                        $"Verfeinerungs-Woerterbuch: ungueltige Symbolbreite {sw}.");
                if (symbole.Count >= numNewSymbols)
                    throw new InvalidDataException(
                        "Verfeinerungs-Woerterbuch: mehr Symbole als angekuendigt.");
                if (decoder.LiestNurNochErfundeneDaten)
                    throw new InvalidDataException(
                        $"Verfeinerungs-Woerterbuch: die Daten enden vor den angekuendigten {numNewSymbols} Symbolen.");

                var anzahlInhalt = kaidDec.Decode(decoder)
                    ?? throw new InvalidDataException(
                        "Verfeinerungs-Woerterbuch: unerwartetes OOB bei REFAGGNINST.");
                // Only REFAGGNINST = 1 is handled, which is a single refined symbol rather than an
                // aggregate.
                if (anzahlInhalt != 1)
                    throw new NotSupportedException(
                        $"Aggregierte Symbole (REFAGGNINST {anzahlInhalt}) werden nicht gelesen.");
                var symbolId = codeDec.Decode(decoder);
                // The uint cast also rejects negative ids in the same comparison.
                if ((uint)symbolId >= (uint)verfuegbar.Count)
                    throw new InvalidDataException(
                        $"Verfeinerungs-Woerterbuch: Symbol-Kennung {symbolId} zeigt auf kein bereits bekanntes Symbol.");
                var rdx = dxDec.Decode(decoder)
                    ?? throw new InvalidDataException(
                        "Verfeinerungs-Woerterbuch: unerwartetes OOB bei RDX.");
                var rdy = dyDec.Decode(decoder)
                    ?? throw new InvalidDataException(
                        "Verfeinerungs-Woerterbuch: unerwartetes OOB bei RDY.");

                var parameters = new Jbig2RefinementRegionParameters(
                    sw, ht, refinementTemplate, rdx, rdy, false);
                // The target size is the current width and height class, and the reference is the
                // symbol chosen by the decoded id.
                var bitmap = Jbig2RefinementRegion.Decode(
                    decoder, parameters, verfuegbar[symbolId], refinementTable);
                symbole.Add(bitmap);
                verfuegbar.Add(bitmap);
            }
        }
        return symbole;
    }

    /// <summary>
    /// Kodiert die (Data-)Bytes eines Verfeinerungs-Woerterbuchsegments
    /// (ISO/IEC 14492:2001, 7.4.2.2): Kopfzeile mit REFAGG = 1 und
    /// GR-Template 1, die Vorgabezeilen, Exportzahlen, dann je Symbol
    /// Hoehenklasse, Breite, REFAGGNINST = 1, Kennindex, RDX, RDY und die
    /// verfeinerte Bitmap. Jedes neue Symbol wird gegen das Eingabesymbol mit
    /// der vorgegebenen Kennung verfeinert (ohne Suche nach dem aehnlichsten
    /// Symbol); RDX und RDY zentrieren die Referenz im Zielsymbol. Die Bilder
    /// dekodiert derselbe Code wieder.
    /// </summary>
    public static byte[] EncodeRefinedSegmentData(
        IReadOnlyList<(Jbig2Bitmap Bitmap, bool Exported, int RefAggId)> newSymbols,
        int refinementTemplate,
        bool[] inputExported, IReadOnlyList<Jbig2Bitmap> inputSymbols)
    {
        ArgumentNullException.ThrowIfNull(newSymbols);
        ArgumentNullException.ThrowIfNull(inputExported);
        ArgumentNullException.ThrowIfNull(inputSymbols);
        if (refinementTemplate != 1)
            throw new NotSupportedException(
                "Im Woerterbuch mit Verfeinerung wird nur GR-Template 1 geschrieben.");
        // Reference ids here may point only into inputSymbols, although DecodeRefined would also
        // accept ids of new symbols decoded earlier.
        foreach (var s in newSymbols)
            if ((uint)s.RefAggId >= (uint)inputSymbols.Count)
                throw new ArgumentOutOfRangeException(nameof(newSymbols), s.RefAggId,
                    "Die Referenzkennung muss in die Eingabesymbole zeigen.");

        // Symbole in der Reihenfolge von Hoehenklasse, Breite und Reihenfolge
        // der Eingabe (7.4.2.2): die Kennindizes folgen dieser Reihenfolge
        var neu = newSymbols.OrderBy(s => s.Bitmap.Height).ThenBy(s => s.Bitmap.Width).ToList();
        var exportiert = inputExported.Count(b => b) + neu.Count(s => s.Exported);

        var data = new List<byte>();
        // 0x1002 sets bit 1 (refinement) and bit 12 (refinement template 1). The generic template
        // bits stay 0, so DecodeSegment expects four AT pairs, which the nominal parameters below
        // must supply.
        var flags = (1 << 12) | 2; // GR-Template 1, REFAGG; kein SDHUFF; Template 0
        data.Add((byte)(flags >> 8));
        data.Add((byte)flags);
        var nominal = Jbig2GenericRegionParameters.Nominal(1, 1, 0);
        for (var i = 0; i < nominal.AtX.Length; i++)
        {
            data.Add((byte)nominal.AtX[i]);
            data.Add((byte)nominal.AtY[i]);
        }
        AddU32(data, (uint)exportiert);
        AddU32(data, (uint)neu.Count);

        var encoder = new MqEncoder();
        // This uses the same total as DecodeRefined, input plus new symbols, so both sides use the
        // same code length.
        var iaidLen = SymbolCodeLength(inputSymbols.Count + neu.Count);
        var hoeheDec = new int[512];
        var breiteDec = new int[512];
        var kaidDec = new int[512];
        var dxDec = new int[512];
        var dyDec = new int[512];
        // IAID contexts need 2^(iaidLen+1) entries.
        var kodeDec = new int[1 << (iaidLen + 1)];
        var scratch = new int[1024];

        var ht = 0;
        var i2 = 0;
        // The class and width coding follows Encode, with the refinement fields inserted between
        // each width and its bitmap in the order DecodeRefined reads them.
        while (i2 < neu.Count)
        {
            var hoehe = neu[i2].Bitmap.Height;
            Jbig2ArithIntCoder.Encode(encoder, hoeheDec, hoehe - ht);
            ht = hoehe;
            var sw = 0;
            while (i2 < neu.Count && neu[i2].Bitmap.Height == hoehe)
            {
                var ziel = neu[i2].Bitmap;
                var id = neu[i2].RefAggId;
                i2++;
                Jbig2ArithIntCoder.Encode(encoder, breiteDec, ziel.Width - sw);
                sw = ziel.Width;
                Jbig2ArithIntCoder.Encode(encoder, kaidDec, 1); // eine Inhaltsbitmap
                Jbig2ArithIntCoder.EncodeIaid(encoder, kodeDec, iaidLen, id);
                // die Referenz mittig im Zielsymbol ausrichten
                var rdx = (ziel.Width - inputSymbols[id].Width) / 2;
                var rdy = (ziel.Height - inputSymbols[id].Height) / 2;
                Jbig2ArithIntCoder.Encode(encoder, dxDec, rdx);
                Jbig2ArithIntCoder.Encode(encoder, dyDec, rdy);
                var param = new Jbig2RefinementRegionParameters(
                    ziel.Width, ziel.Height, refinementTemplate, rdx, rdy, false);
                Jbig2RefinementRegion.Encode(
                    encoder, ziel, param, inputSymbols[id], scratch);
            }
            // This OOB closes the height class, just as Encode does.
            Jbig2ArithIntCoder.Encode(encoder, breiteDec, null);
        }

        EncodeExportFlags(encoder, inputExported.Concat(neu.Select(s => s.Exported)).ToArray());
        data.AddRange(Jbig2Encoder.FinishWithMarker(encoder));
        return data.ToArray();
    }
    /// <summary>
    /// Writes alternating run lengths, starting with the run of not-exported symbols. The flags F F
    /// T T T F give the runs 2, 3, 1, a leading true gives a first run of 0, and an empty array
    /// writes nothing.
    /// </summary>
    private static void EncodeExportFlags(MqEncoder enc, bool[] exFlags)
    {
        var exDec = new int[512];
        var barExport = false;
        var i = 0;
        while (i < exFlags.Length)
        {
            var run = 0;
            while (i < exFlags.Length && exFlags[i] == barExport) { run++; i++; }
            Jbig2ArithIntCoder.Encode(enc, exDec, run);
            barExport = !barExport;
        }
    }
}
