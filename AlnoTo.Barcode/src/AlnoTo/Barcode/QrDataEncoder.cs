using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Erstellt die Code- oder Datenwörter eines QR-Codes.
/// </summary>
/// <remarks>
/// <para>Bearbeitet werden die Kodierungsmodi Numeric, Alphanumeric und Byte (Latin-1).
/// Kanji und ECI werden vom Kodierer nicht umgesetzt.</para>
/// <para>Jedes Segment besteht aus: Modusindikator (4 Bit), Zeichenanzahl (versionsabhängige Breite; s.
/// <see cref="QrVersionTables.GetCharacterCountBits"/>) und den modusabhängig gepackten Zeichen, gefolgt von
/// einem Abschlusszeichen (höchstens 4 Bit) und Nullbits bis zur Bytegrenze. Danach folgen abwechselnd die
/// Füllbytes 11101100₂ und 00010001₂, bis die Gesamtzahl der Datenwörter erreicht ist.</para>
/// </remarks>
internal static class QrDataEncoder
{
    /// <summary>Die 45 Zeichen des Alphanumeric-Modus; ihr Index (0–44) ist der Kodierungswert des Zeichens.</summary>
    private const string AlphanumericCharacters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

    /// <summary>
    /// The pad bytes 0xEC and 0x11 alternate, and padding always starts with 0xEC.
    /// </summary>
    private const byte PadByteEven = 0b11101100;
    private const byte PadByteOdd = 0b00010001;

    /// <summary>Prüft, ob der Text vollständig mit dem Modus kodierbar ist.</summary>
    internal static bool CanEncode(string text, QrEncodingMode mode)
    {
        ArgumentNullException.ThrowIfNull(text);

        // An empty text satisfies every mode, so SelectNarrowestMode picks Numeric for it. Byte
        // accepts only characters up to 0xFF, so Latin-1 gives exactly one byte per character.
        return mode switch
        {
            QrEncodingMode.Numeric => text.All(char.IsAsciiDigit),
            QrEncodingMode.Alphanumeric => text.All(c => AlphanumericCharacters.Contains(c, StringComparison.Ordinal)),
            QrEncodingMode.Byte => text.All(c => c <= 0xFF),
            _ => false,
        };
    }

    /// <summary>
    /// Wählt den schmalsten kodierbaren QR-Modus für den Text aus.
    /// </summary>
    /// <exception cref="QrEncodingException">Der Text enthält Zeichen, die mit den beherrschten Modi nicht kodierbar sind.</exception>
    internal static QrEncodingMode SelectNarrowestMode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Modes are tried from the densest down: roughly 3.3, 5.5 and 8 bits per character.
        if (CanEncode(text, QrEncodingMode.Numeric))
        {
            return QrEncodingMode.Numeric;
        }

        if (CanEncode(text, QrEncodingMode.Alphanumeric))
        {
            return QrEncodingMode.Alphanumeric;
        }

        if (CanEncode(text, QrEncodingMode.Byte))
        {
            return QrEncodingMode.Byte;
        }

        throw new QrEncodingException(
            "Der Text enthaelt Zeichen ausserhalb von ISO-8859-1 (Latin-1). Der Kanji-Modus und ECI sind in diesem Encoder bewusst nicht umgesetzt.");
    }

    /// <summary>
    /// Berechnet die für die Nutzdaten (Modusindikator, Zeichenanzahl und Datenbits) benötigte Bitanzahl,
    /// einschließlich eines optionalen Structured-Append-Headers.
    /// </summary>
    internal static int CountDataBits(
        string text,
        QrEncodingMode mode,
        int version,
        bool structuredAppend = false)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Structured Append header: 4-bit indicator, 4-bit index, 4-bit count and 8-bit parity, 20
        // bits in total.
        var headerBits = structuredAppend ? 4 + 4 + 4 + 8 : 0;

        // Example: 8 digits need 2 * 10 + 7 = 27 bits, and 5 alphanumeric characters need 2 * 11 +
        // 6 = 28 bits.
        var contentBits = mode switch
        {
            // 3 Zeichen = 10 Bit, 2 Zeichen = 7 Bit, 1 Zeichen = 4 Bit
            QrEncodingMode.Numeric => text.Length / 3 * 10 + (text.Length % 3) switch
            {
                1 => 4,
                2 => 7,
                _ => 0,
            },

            // 2 Zeichen = 11 Bit, 1 Zeichen = 6 Bit
            QrEncodingMode.Alphanumeric =>
                text.Length / 2 * 11 + text.Length % 2 * 6,

            // 8 Bit pro Zeichen (Latin-1)
            QrEncodingMode.Byte => text.Length * 8,

            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unbekannter Kodierungsmodus."),
        };

        // Terminator and padding are excluded, so a result equal to the capacity still fits.
        return headerBits
            + 4 // Modusindikator
            + QrVersionTables.GetCharacterCountBits(mode, version) // Zeichenanzahl
            + contentBits;
    }

    /// <summary>Baut die Datenwörter für Version und Fehlerkorrekturstufe auf, aufgefüllt bis zur Kapazität.</summary>
    internal static byte[] BuildDataCodewords(
        string text,
        QrEncodingMode mode,
        int version,
        QrErrorCorrectionLevel level,
        QrStructuredAppend? structuredAppend = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (!CanEncode(text, mode))
        {
            throw new QrEncodingException($"Der Text enthaelt Zeichen, die der Modus {mode} nicht darstellen kann.");
        }

        var dataCodewords = QrVersionTables.GetDataCodewords(version, level);
        var dataBits = dataCodewords * 8;

        var requiredBits = CountDataBits(text, mode, version, structuredAppend.HasValue);

        if (requiredBits > dataBits)
        {
            throw new QrEncodingException(
                $"Die Nutzdaten passen nicht in Version {version} mit Stufe {level}: " +
                $"benoetigt werden {requiredBits} Bit, verfuegbar sind {dataBits} Bit.");
        }

        var buffer = new QrBitBuffer();

        // Structured Append
        if (structuredAppend is { } saInfo)
        {
            buffer.Append(0b0011, 4);
            buffer.Append(saInfo.SymbolIndex, 4);
            // The count is stored minus one, so 1 to 16 symbols fit in 4 bits.
            buffer.Append(saInfo.SymbolCount - 1, 4);
            buffer.Append(saInfo.Parity, 8);
        }

        // Modusindikator und Zeichenanzahl
        buffer.Append(QrVersionTables.GetModeIndicator(mode), 4);
        // The count is text.Length. In Byte mode this equals the byte count only because Latin-1
        // is one byte per character.
        buffer.Append(text.Length, QrVersionTables.GetCharacterCountBits(mode, version));
        AppendPayload(buffer, text, mode);

        // The terminator is cut short near capacity. With 3 bits free, only 3 zero bits are
        // written, so capacity is never exceeded.
        var terminatorBits = Math.Min(4, dataBits - buffer.BitLength);
        buffer.Append(0, terminatorBits);

        // Bei Bedarf mit Nullbits auf ein Vielfaches von 8 auffüllen
        var byteAlignmentBits = (8 - buffer.BitLength % 8) % 8;
        buffer.Append(0, byteAlignmentBits);

        var rawDataCodewords = buffer.ToCodewords();

        if (rawDataCodewords.Length == dataCodewords)
        {
            return rawDataCodewords;
        }

        var paddedDataCodewords = new byte[dataCodewords];
        rawDataCodewords.CopyTo(paddedDataCodewords, 0);

        // 236 und 17 wechseln sich ab
        for (var index = rawDataCodewords.Length; index < dataCodewords; index++)
        {
            // Three missing words become 0xEC, 0x11, 0xEC.
            paddedDataCodewords[index] = (index - rawDataCodewords.Length) % 2 == 0
                ? PadByteEven
                : PadByteOdd;
        }

        return paddedDataCodewords;
    }

    /// <summary>
    /// Verteilt die Nutzdaten, berechnet je Block die Reed-Solomon-Prüfwörter und verschachtelt das Ergebnis.
    /// </summary>
    internal static byte[] InterleaveWithErrorCorrection(
        byte[] dataCodewords,
        int version,
        QrErrorCorrectionLevel level)
    {
        ArgumentNullException.ThrowIfNull(dataCodewords);

        var expectedDataCodewords = QrVersionTables.GetDataCodewords(version, level);

        // Only the fully padded sequence from BuildDataCodewords has the expected length.
        if (dataCodewords.Length != expectedDataCodewords)
        {
            throw new ArgumentException(
                $"Version {version} mit Stufe {level} erwartet {expectedDataCodewords} Datencodewoerter, " +
                $"erhalten wurden {dataCodewords.Length}.",
                nameof(dataCodewords));
        }

        var dataPerBlock = QrVersionTables.GetDataCodewordsPerBlock(version, level);
        var errorCorrectionPerBlock = QrVersionTables.GetErrorCorrectionCodewordsPerBlock(version, level);

        var dataBlocks = new byte[dataPerBlock.Count][];
        var errorBlocks = new byte[dataPerBlock.Count][];

        var offset = 0;

        for (var index = 0; index < dataPerBlock.Count; index++)
        {
            // Blocks take consecutive slices in table order; the reader relies on this order when
            // it reassembles them.
            dataBlocks[index] = dataCodewords[offset..(offset + dataPerBlock[index])];
            errorBlocks[index] = ReedSolomonEncoder.ComputeErrorCorrection(dataBlocks[index], errorCorrectionPerBlock);

            offset += dataPerBlock[index];
        }

        var interleaved = new List<byte>(QrVersionTables.GetTotalCodewords(version));

        // Datencodewörter reihum aus allen Blöcken; kürzere Blöcke werden in der
        // letzten Runde übersprungen.
        var maxDataPerBlock = dataPerBlock.Max();

        for (var round = 0; round < maxDataPerBlock; round++)
        {
            foreach (var block in dataBlocks)
            {
                if (round < block.Length)
                {
                    interleaved.Add(block[round]);
                }
            }
        }

        // Error correction: gleiche Reihenfolge
        for (var round = 0; round < errorCorrectionPerBlock; round++)
        {
            foreach (var block in errorBlocks)
            {
                interleaved.Add(block[round]);
            }
        }

        return [.. interleaved];
    }

    /// <summary>Schreibt die zu kodierenden Zeichen in den Bit-Puffer.</summary>
    private static void AppendPayload(QrBitBuffer buffer, string text, QrEncodingMode mode)
    {
        switch (mode)
        {
            case QrEncodingMode.Numeric:
                AppendNumeric(buffer, text);
                break;

            case QrEncodingMode.Alphanumeric:
                AppendAlphanumeric(buffer, text);
                break;

            case QrEncodingMode.Byte:
                foreach (var value in Encoding.Latin1.GetBytes(text))
                {
                    buffer.Append(value, 8);
                }
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unbekannter Kodierungsmodus.");
        }
    }

    /// <summary>
    /// Numeric-Modus: je drei Dezimalziffern als 10-Bit-Gruppe.
    /// Ein Rest von zwei bzw. einer Ziffer wird mit 7 bzw. 4 Bit geschrieben.
    /// </summary>
    private static void AppendNumeric(QrBitBuffer buffer, string text)
    {
        var index = 0;

        while (index + 3 <= text.Length)
        {
            // Leading zeros parse normally: "012" is written as 12 in 10 bits.
            buffer.Append(int.Parse(text.AsSpan(index, 3), System.Globalization.CultureInfo.InvariantCulture), 10);
            index += 3;
        }

        var remaining = text.Length - index;

        if (remaining > 0)
        {
            // Two digits are at most 99, which fits in 7 bits; one digit is at most 9, which fits
            // in 4 bits.
            buffer.Append(
                int.Parse(text.AsSpan(index), System.Globalization.CultureInfo.InvariantCulture),
                remaining == 2 ? 7 : 4);
        }
    }

    /// <summary>
    /// Alphanumeric-Modus: je zwei Zeichen als 11-Bit-Zahl (erster Wert × 45 + zweiter Wert),
    /// ein übriges Zeichen mit 6 Bit.
    /// </summary>
    private static void AppendAlphanumeric(QrBitBuffer buffer, string text)
    {
        var index = 0;

        for (; index + 2 <= text.Length; index += 2)
        {
            // The largest pair is 44 * 45 + 44 = 2024, which still fits in 11 bits. Example: "AC"
            // = 10 * 45 + 12 = 462.
            var value = AlphanumericValue(text[index]) * 45 + AlphanumericValue(text[index + 1]);
            buffer.Append(value, 11);
        }

        if (index < text.Length)
        {
            // 6 bits hold the values 0–44.
            buffer.Append(AlphanumericValue(text[index]), 6);
        }
    }

    /// <summary>Kodierungswert eines Alphanumeric-Zeichens, gleich seinem Index im Zeichenvorrat.</summary>
    private static int AlphanumericValue(char c) => AlphanumericCharacters.IndexOf(c, StringComparison.Ordinal);
}
