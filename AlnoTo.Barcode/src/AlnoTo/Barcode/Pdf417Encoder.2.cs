/*
 * Builds a PDF417 codeword grid from text or bytes. The string overload turns text into Latin-1
 * bytes, or UTF-8 bytes on request, and hands them to the byte overload. That overload validates
 * the options, places any ECI codewords before the compacted data and collects macro codewords
 * separately. It then picks an error correction level and a row and column count, either from
 * fixed values or from the wanted aspect ratio. Finally it fills the data region with the length
 * descriptor, payload, padding and macro codewords, and appends error correction computed over
 * that region.
 */
using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Der <b>PDF417-Kodierer</b>.
/// </summary>
public static class Pdf417Encoder
{
    //  Hoechstzahl der Codewoerter eines Symbols und das Fuellcodewort.
    private const int MaximumCodewords = 928;
    /// <summary>
    /// Unused data slots hold this value, which equals Pdf417Compactor.TextLatch.
    /// </summary>
    private const int PadCodeword = 900;

    /// <summary>Kodiert einen Text.</summary>
    /// <remarks>
    /// Ohne weitere Angabe wird ein Text nach <b>Latin-1</b> geschrieben, und jedes Zeichen,
    /// das dabei verlorenginge, ist ein Fehler — keine stillschweigende Ersetzung. Ist UTF-8
    /// als Zeichensatz gewaehlt, wird der Text als UTF-8 codiert. Bytes lassen sich auch
    /// direkt an <see cref="Encode(byte[],Pdf417Options?)"/> geben.
    /// </remarks>
    /// <exception cref="BarcodeEncodingException">
    /// Ein Zeichen liegt ausserhalb von Latin-1, die Daten sind leer oder passen nicht in
    /// ein Symbol.
    /// </exception>
    public static Pdf417Symbol Encode(string text, Pdf417Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        //  Mit UTF-8 als Zeichensatz geht beliebiger Unicode als UTF-8-Bytes.
        if (options?.Zeichensatz == Pdf417Zeichensatz.Utf8)
        {
            // With UTF-8 chosen, the Latin-1 check below is skipped, so characters above U+00FF
            // also reach the symbol, as UTF-8 bytes.
            return Encode(Encoding.UTF8.GetBytes(text), options);
        }

        // Every character is checked before any encoding, so the Latin-1 conversion only sees
        // characters it can represent; one character above U+00FF stops the whole call.
        foreach (var character in text)
        {
            if (character > 0xFF)
            {
                throw new BarcodeEncodingException(
                    $"Das Zeichen '{character}' (U+{(int)character:X4}) liegt ausserhalb von Latin-1 und laesst sich " +
                    "nicht ohne Verabredung als PDF417 darstellen. Wer beliebigen Unicode braucht, codiert ihn " +
                    "selbst — etwa nach UTF-8 — und uebergibt die Bytes.");
            }
        }

        return Encode(Encoding.Latin1.GetBytes(text), options);
    }

    /// <summary>Kodiert rohe Bytes.</summary>
    public static Pdf417Symbol Encode(byte[] data, Pdf417Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length == 0)
        {
            throw new BarcodeEncodingException(
                "Ein PDF417 ohne Nutzdaten gibt es nicht — das waere ein Bild, das aussieht wie ein Barcode.");
        }

        // A null options value means all defaults; ValidateOptions runs before any codeword is
        // built.
        var resolved = options ?? new Pdf417Options();
        ValidateOptions(resolved);

        // ECI und Nutzlast bilden die Nutzdaten; die Makro-Codewoerter werden getrennt gesammelt.
        var payload = new List<int>(EciCodewoerter(resolved.Eci));
        // ECI codewords come first, so payload.Count includes them.
        payload.AddRange(Pdf417Compactor.Compact(data, resolved.Kompaktierung));
        var macroWords = resolved.Makro is { } makro ? Pdf417MakroCodierung.Codewoerter(makro) : [];

        // The level is based on data codewords plus one for the length descriptor; 10 payload
        // codewords and no macro give 11, which yields level 2.
        var level = resolved.ErrorCorrectionLevel ?? RecommendedLevel(payload.Count + macroWords.Count + 1);
        var errorCount = Pdf417ErrorCorrection.CodewordCount(level);
        // Counts the length descriptor, payload, macro and error codewords; padding comes later if
        // the grid has more slots.
        var required = payload.Count + macroWords.Count + 1 + errorCount;

        var (rowsCount, columnsCount) = ChooseDimensions(required, resolved, payload.Count, level);
        var total = rowsCount * columnsCount;
        // ChooseDimensions only bounds required; fixed rows and columns can still give a larger
        // grid, such as 90 by 30 with 2700 slots.
        if (total > MaximumCodewords)
        {
            throw new BarcodeEncodingException(
                $"In {rowsCount} Zeilen mal {columnsCount} Spalten laegen {total} Codewoerter; " +
                $"ein PDF417 fasst hoechstens {MaximumCodewords}.");
        }

        // Every slot not taken by error correction belongs to the data region; if CodewordCount
        // gave 8 for a 10 by 2 grid, there would be 12 data slots and grid[0] would be 12.
        var dataSlots = total - errorCount; // Laengenangabe + Nutzlast + Fuellung + Makro
        var grid = new int[total];

        // Die Laengenangabe zaehlt sich selbst mit und steht vorn; es folgen Nutzlast,
        // Fuellcodewoerter (900) und zuletzt die Makro-Codewoerter.
        grid[0] = dataSlots;
        for (var index = 0; index < payload.Count; index++)
        {
            grid[index + 1] = payload[index];
        }

        // Padding runs from after the payload up to where the macro codewords start, so macro
        // codewords always end the data region right before error correction.
        for (var index = payload.Count + 1; index < dataSlots - macroWords.Count; index++)
        {
            grid[index] = PadCodeword;
        }

        for (var index = 0; index < macroWords.Count; index++)
        {
            grid[dataSlots - macroWords.Count + index] = macroWords[index];
        }

        // Error correction covers the whole data region, including the length descriptor, padding
        // and macro codewords, so all of them must be in place first.
        var errors = Pdf417ErrorCorrection.Compute(grid[..dataSlots], level);
        for (var index = 0; index < errors.Count; index++)
        {
            grid[dataSlots + index] = errors[index];
        }

        return new Pdf417Symbol(rowsCount, columnsCount, level, grid, resolved.Kompakt);
    }

    private static int[] EciCodewoerter(int? eci)
    {
        // Values below 900 take 927 and the value itself. Larger ones take 926 and two codewords:
        // 1000 gives 926, 0, 100, and the limit 810899 gives 926, 899, 899.
        return eci switch
        {
            null => [],
            < 900 => [927, eci.Value],
            _ => [926, eci.Value / 900 - 1, eci.Value % 900],
        };
    }

    private static int RecommendedLevel(int dataCodewords)
    {
        // Up to 40 data codewords gives level 2, 41..160 level 3, 161..320 level 4, and above that
        // level 5.
        if (dataCodewords <= 40)
        {
            return 2;
        }

        return dataCodewords <= 160 ? 3 : dataCodewords <= 320 ? 4 : 5;
    }

    private static void ValidateOptions(Pdf417Options options)
    {
        if (options.ErrorCorrectionLevel is { } level && (level < 0 || level > 8))
        {
            throw new BarcodeEncodingException(
                "Die Fehlerkorrekturstufe von PDF417 liegt zwischen 0 und 8; " +
                $"angegeben war {level}.");
        }

        if (options.Columns is { } columns && (columns < 1 || columns > 30))
        {
            throw new BarcodeEncodingException(
                $"Ein PDF417 hat zwischen 1 und 30 Datenspalten; angegeben waren {columns}.");
        }

        // 810899 is the largest value whose two-codeword form stays within 0..899.
        if (options.Eci is { } eci and not (>= 0 and <= 810899))
        {
            throw new BarcodeEncodingException(
                $"Eine ECI-Kennung liegt zwischen 0 und 810 899; angegeben war {eci}.");
        }

        if (options.ZeilenhoeheModule < 3)
        {
            throw new BarcodeEncodingException(
                $"Die Zeilenhoehe eines PDF417 ist mindestens das Dreifache der Modulbreite; " +
                $"angegeben waren {options.ZeilenhoeheModule}.");
        }

        // The balanced search compares width/height against this ratio, so zero, negative, NaN and
        // infinite values are rejected.
        if (options.Seitenverhaeltnis is not > 0 || double.IsNaN(options.Seitenverhaeltnis) || double.IsInfinity(options.Seitenverhaeltnis))
        {
            throw new BarcodeEncodingException(
                $"Das Seitenverhaeltnis muss groesser als null sein; angegeben war {options.Seitenverhaeltnis}.");
        }

        if (options.Rows is { } rows && (rows < 3 || rows > 90))
        {
            throw new BarcodeEncodingException(
                $"Ein PDF417 hat zwischen 3 und 90 Zeilen; angegeben waren {rows}. " +
                "Drei ist das Minimum, weil die Zeilenindikatoren die Masse des Symbols auf drei " +
                "aufeinanderfolgende Zeilen verteilen.");
        }
    }

    private static (int Rows, int Columns) ChooseDimensions(int required, Pdf417Options options, int payloadCount, int level)
    {
        // This limit is checked before any grid choice; the size of the chosen grid is checked
        // against 928 codewords by the caller.
        if (required > MaximumCodewords)
        {
            throw new BarcodeEncodingException(
                $"Die Nutzdaten brauchen {required} Codewoerter; ein PDF417 fasst hoechstens {MaximumCodewords} " +
                $"(Nutzlast {payloadCount}, Fehlerkorrekturstufe {level}). Weniger Daten oder eine niedrigere " +
                "Fehlerkorrekturstufe waeren die Auswege.");
        }

        // Fixed rows and columns are taken as given if they hold the required codewords; the
        // caller checks their product against 928.
        if (options.Rows is { } fixedRows && options.Columns is { } fixedColumns)
        {
            if (fixedRows * fixedColumns < required)
            {
                throw new BarcodeEncodingException(
                    $"In {fixedRows} Zeilen mal {fixedColumns} Spalten passen {fixedRows * fixedColumns} " +
                    $"Codewoerter; gebraucht werden {required}.");
            }

            return (fixedRows, fixedColumns);
        }

        if (options.Columns is { } columns)
        {
            // At least three rows; 50 required with 4 columns gives 13 rows and 52 slots, and the
            // two surplus slots become padding.
            var rows = Math.Max(3, CeilingDivide(required, columns));
            if (rows > 90)
            {
                throw new BarcodeEncodingException(
                    $"Mit {columns} Spalten braeuchte das Symbol {rows} Zeilen; erlaubt sind hoechstens 90.");
            }

            return (rows, columns);
        }

        if (options.Rows is { } rowsOnly)
        {
            // At least one column; 50 required with 20 rows gives 3 columns and 60 slots.
            var width = Math.Max(1, CeilingDivide(required, rowsOnly));
            if (width > 30)
            {
                throw new BarcodeEncodingException(
                    $"Mit {rowsOnly} Zeilen braeuchte das Symbol {width} Spalten; erlaubt sind hoechstens 30.");
            }

            return (rowsOnly, width);
        }

        //  Automatik: das Seitenverhaeltnis entscheidet, die Codewortzahl ist festgenagelt.
        return ChooseBalancedDimensions(required, options);
    }

    // Breite und Hoehe je Spalten- und Zeilenwahl; gewaehlt wird das Raster, dessen
    // Seitenverhaeltnis dem gewuenschten am naechsten kommt.
    private static (int Rows, int Columns) ChooseBalancedDimensions(int required, Pdf417Options options)
    {
        var bestRows = 0;
        var bestColumns = 0;
        var bestDistance = double.MaxValue;

        for (var columns = 1; columns <= 30; columns++)
        {
            // Grids over 90 rows or 928 slots are skipped; rows*columns always covers required.
            var rows = Math.Max(3, CeilingDivide(required, columns));
            if (rows > 90 || rows * columns > MaximumCodewords)
            {
                continue;
            }

            // Width in modules is 17 per column plus start, stop and row indicators: four extra
            // columns in the full form and two in the compact form, plus one for the stop
            // pattern's extra module.
            var moduleWidth = 17 * (columns + (options.Kompakt ? 2 : 4)) + 1;
            var moduleHeight = rows * options.ZeilenhoeheModule;
            // Take 20 required, full form, row height 3 and ratio 3. One column gives 86/60 ≈
            // 1.43, two give 103/30 ≈ 3.43, and three give 120/21 ≈ 5.71, so two columns by ten
            // rows win.
            var distance = Math.Abs(moduleWidth / (double)moduleHeight - options.Seitenverhaeltnis);

            // The strict comparison keeps the smaller column count when two grids are equally
            // close.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestRows = rows;
                bestColumns = columns;
            }
        }

        if (bestColumns == 0)
        {
            throw new BarcodeEncodingException(
                $"Fuer {required} Codewoerter gibt es keine zulaessige Kombination aus Zeilen (3..90) und " +
                "Spalten (1..30).");
        }

        return (bestRows, bestColumns);
    }

    /// <summary>
    /// Integer ceiling for positive operands: (50, 4) gives 53/4 = 13.
    /// </summary>
    private static int CeilingDivide(int value, int divisor) => (value + divisor - 1) / divisor;
}
