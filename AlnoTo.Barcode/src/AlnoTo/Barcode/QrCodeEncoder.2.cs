using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Encodes text into a QR symbol as a grid of dark and light modules.
/// </summary>
public static class QrCodeEncoder
{
    /// <summary>Encodes the text with the narrowest mode and the smallest
    /// version that holds it, under the default options.</summary>
    public static QrModuleMatrix Encode(string text) => Encode(text, new QrEncodeOptions());

    /// <summary>Like <see cref="Encode(string)"/>, at the given correction level.</summary>
    public static QrModuleMatrix Encode(string text, QrErrorCorrectionLevel level) =>
        Encode(text, new QrEncodeOptions { ErrorCorrectionLevel = level });

    /// <summary>
    /// Encodes the text under explicit options — forcing the mode or the
    /// version, or choosing the mask — and validates them first.
    /// </summary>
    public static QrModuleMatrix Encode(string text, QrEncodeOptions options)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(options);
        if (text.Length == 0)
        {
            throw new QrEncodingException(
                "Die Nutzdaten sind leer. Ein QR-Symbol ohne Inhalt hat keinen Verwendungszweck: ein Leser " +
                "bekaeme eine leere Zeichenkette zurueck, die sich nicht von einem Lesefehler unterscheiden laesst.");
        }

        ValidateOptions(options);

        // A forced mode is checked against the text below, while a selected mode is already one
        // the text fits.
        var mode = options.Mode ?? QrDataEncoder.SelectNarrowestMode(text);
        if (options.Mode is not null && !QrDataEncoder.CanEncode(text, mode))
        {
            throw new QrEncodingException(
                $"Der Text enthaelt Zeichen, die der erzwungene Modus {mode} nicht darstellen kann.");
        }

        var level = options.ErrorCorrectionLevel;
        var version = options.Version ?? SelectSmallestFittingVersion(text, mode, level);
        // The steps run in this order: data codewords, then interleaving with error correction,
        // then placement into the matrix. All three use the same version and level.
        var result = QrMatrixBuilder.Build(
            QrDataEncoder.InterleaveWithErrorCorrection(
                QrDataEncoder.BuildDataCodewords(text, mode, version, level),
                version,
                level),
            version,
            level,
            options.Mask);
        // The mask recorded here is the one actually used, since options.Mask may be null.
        return new QrModuleMatrix(result.Modules, version, level, mode, result.Mask);
    }

    private static void ValidateOptions(QrEncodeOptions options)
    {
        if (options.Version is { } version && version is < QrModuleMatrix.MinimumVersion or > QrModuleMatrix.MaximumVersion)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                version,
                $"Die QR-Version muss zwischen {QrModuleMatrix.MinimumVersion} und {QrModuleMatrix.MaximumVersion} liegen.");
        }

        if (options.Mask is { } mask && mask is < 0 or > 7)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                mask,
                "Die Maskennummer muss zwischen 0 und 7 liegen.");
        }

        // An enum can hold any int, so the level and the mode are range-checked by value.
        if ((int)options.ErrorCorrectionLevel is < 0 or > 3)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                options.ErrorCorrectionLevel,
                "Unbekannte Fehlerkorrekturstufe.");
        }

        if (options.Mode is { } mode && (int)mode is < 0 or > 2)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                mode,
                "Unbekannter Kodierungsmodus.");
        }
    }

    /// <summary>
    /// Splits the text over as many QR symbols as asked for, as a Structured
    /// Append series.
    ///
    /// Each symbol encodes its share in its own mode, and all carry the same
    /// parity byte.
    /// </summary>
    /// <param name="text">The payload, split into as even consecutive shares as possible.</param>
    /// <param name="symbolCount">Two to sixteen symbols, each with at least one character.</param>
    /// <param name="options">The options every symbol is encoded under.</param>
    /// <exception cref="QrEncodingException">
    /// The payload is empty, or one of the shares does not fit the largest version.
    /// </exception>
    public static IReadOnlyList<QrModuleMatrix> EncodeStructuredAppend(
        string text,
        int symbolCount,
        QrEncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (symbolCount is < 2 or > 16)
        {
            throw new ArgumentOutOfRangeException(
                nameof(symbolCount),
                symbolCount,
                "Structured Append umfasst 2 bis 16 Symbole.");
        }

        if (text.Length == 0)
        {
            throw new QrEncodingException("Die Nutzdaten sind leer.");
        }

        // Each symbol gets at least one character, which SplitEvenly relies on.
        if (symbolCount > text.Length)
        {
            throw new ArgumentOutOfRangeException(
                nameof(symbolCount),
                symbolCount,
                $"Es koennen nicht mehr Symbole ({symbolCount}) als Zeichen ({text.Length}) erzeugt werden.");
        }

        options ??= new QrEncodeOptions();
        ValidateOptions(options);

        // The parity is taken over the UTF-8 bytes of the whole text.
        var parity = StructuredAppendParity(text);
        var pieces = SplitEvenly(text, symbolCount);
        var level = options.ErrorCorrectionLevel;
        var symbols = new List<QrModuleMatrix>(symbolCount);
        for (var index = 0; index < pieces.Count; index++)
        {
            var piece = pieces[index];
            // Each share chooses its own mode and, unless one is forced, its own version. Symbols
            // of one series may therefore differ in size.
            var mode = options.Mode ?? QrDataEncoder.SelectNarrowestMode(piece);
            // The index is the symbol's zero-based position within the series of symbolCount
            // symbols.
            var structuredAppend = new QrStructuredAppend(index, symbolCount, parity);
            var version = options.Version ?? SelectSmallestFittingVersion(piece, mode, level, structuredAppend);
            var result = QrMatrixBuilder.Build(
                QrDataEncoder.InterleaveWithErrorCorrection(
                    QrDataEncoder.BuildDataCodewords(piece, mode, version, level, structuredAppend),
                    version,
                    level),
                version,
                level,
                options.Mask);
            symbols.Add(new QrModuleMatrix(result.Modules, version, level, mode, result.Mask));
        }

        return symbols;
    }

    /// <summary>
    /// The parity byte every symbol of one Structured Append series carries:
    /// XOR of the payload's UTF-8 bytes.
    /// </summary>
    internal static byte StructuredAppendParity(string text)
    {
        // An empty text would give a parity of 0.
        byte parity = 0;
        foreach (var b in Encoding.UTF8.GetBytes(text))
        {
            parity ^= b;
        }

        return parity;
    }

    /// <summary>The payload in <paramref name="count"/> consecutive, as even
    /// as possible, non-empty shares.</summary>
    private static IReadOnlyList<string> SplitEvenly(string text, int count)
    {
        var pieces = new List<string>(count);
        // The first remainder shares get one extra character. Ten characters over three symbols
        // gives shares of 4, 3 and 3.
        var share = text.Length / count;
        var remainder = text.Length % count;
        var start = 0;
        for (var index = 0; index < count; index++)
        {
            var length = share + (index < remainder ? 1 : 0);
            pieces.Add(text.Substring(start, length));
            start += length;
        }

        return pieces;
    }

    /// <summary>
    /// The smallest version whose data codeword capacity at the given level
    /// covers the text. Whether the symbol is part of a Structured Append
    /// series is passed on to <see cref="QrDataEncoder.CountDataBits"/>,
    /// since it changes the number of data bits.
    /// </summary>
    private static int SelectSmallestFittingVersion(
        string text,
        QrEncodingMode mode,
        QrErrorCorrectionLevel level,
        QrStructuredAppend? structuredAppend = null
    )
    {
        // Versions are tried in ascending order, so the first one that fits is the smallest.
        for (var version = QrModuleMatrix.MinimumVersion; version <= QrModuleMatrix.MaximumVersion; version++)
        {
            // The bit count is compared with the data codeword capacity in bits, eight per
            // codeword.
            if (
                QrDataEncoder.CountDataBits(text, mode, version, structuredAppend.HasValue)
                <= QrVersionTables.GetDataCodewords(version, level) * 8
            )
            {
                return version;
            }
        }

        throw new QrEncodingException(
            $"Die Nutzdaten passen auch in Version {QrModuleMatrix.MaximumVersion} mit Stufe {level} nicht "
                + $"(Modus {mode}, {text.Length} Zeichen). Kuerzen Sie den Inhalt oder waehlen Sie eine "
                + "niedrigere Fehlerkorrekturstufe."
        );
    }
}
