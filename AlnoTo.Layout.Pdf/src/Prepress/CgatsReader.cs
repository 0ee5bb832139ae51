/*
 * Parses CGATS/IT8 measurement text into MeasurementPatch records. Read walks the lines as a small
 * state machine over the format and data blocks. It collects column names and passes each data
 * row, split by Tokens, to ParsePatch. ParsePatch takes ink values from the CMYK columns, given in
 * percent, or else derives them from RGB columns. It attaches a Lab value, read directly or
 * computed from XYZ. Every column lookup matches names case-insensitively and uses the name's
 * position in the format list as the index into the row.
 */
using System.Globalization;
using System.IO;

using AlnoTo.Imaging.Farbe;
using AlnoTo.Layout.Farbe;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// CGATS/IT8-Einlesen: liest die Messfelder aus dem Textinhalt einer CGATS/IT8-Datei, wie sie
/// Messgeräte exportieren und wie sie die gebündelten Charakterisierungsdaten verwenden.
/// </summary>
public static class CgatsReader
{
    /// <summary>Liest die Messfelder aus dem Textinhalt eines CGATS/IT8-Dokuments.</summary>
    public static IReadOnlyList<MeasurementPatch> Read(string cgatsText)
    {
        ArgumentNullException.ThrowIfNull(cgatsText);

        // Splitting on '\n' alone also handles CRLF text, because the Trim on each line removes
        // the trailing '\r'.
        string[] lines = cgatsText.Split('\n');
        // columns stays null until a format block yields at least one name, so an empty format
        // block ends in the "no BEGIN_DATA_FORMAT" exception.
        string[]? columns = null;
        bool inColumns = false;
        bool inData = false;
        List<MeasurementPatch> patches = new();

        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            // Keywords match case-insensitively; header lines outside both blocks pass every
            // branch and are ignored.
            if (line.Equals("BEGIN_DATA_FORMAT", StringComparison.OrdinalIgnoreCase))
            {
                inColumns = true;
                // A second format block starts a fresh column list; later rows are read against
                // it, and the patches already collected are kept.
                columns = null;
                continue;
            }
            if (line.Equals("END_DATA_FORMAT", StringComparison.OrdinalIgnoreCase))
            {
                inColumns = false;
                continue;
            }
            if (line.Equals("BEGIN_DATA", StringComparison.OrdinalIgnoreCase))
            {
                inData = true;
                continue;
            }
            if (line.Equals("END_DATA", StringComparison.OrdinalIgnoreCase))
            {
                inData = false;
                continue;
            }
            // The column names may span several lines inside the format block; they are appended
            // in order.
            if (inColumns)
            {
                columns = columns is null ? Tokens(line) : [.. columns, .. Tokens(line)];
                continue;
            }
            if (inData)
            {
                if (columns is null)
                {
                    throw new InvalidDataException("CGATS: Datenzeilen ohne vorausgehendes BEGIN_DATA_FORMAT.");
                }
                // Data rows are split with the same quote-aware tokenizer as the column names, so
                // a quoted sample name counts as one value.
                patches.Add(ParsePatch(columns, Tokens(line)));
            }
        }

        if (columns is null)
        {
            throw new InvalidDataException("CGATS-Datei enthält kein BEGIN_DATA_FORMAT.");
        }
        // Reading succeeds only when at least one data row was parsed.
        if (patches.Count == 0)
        {
            throw new InvalidDataException("CGATS-Datei enthält keine Messfeld-Zeilen.");
        }
        return patches;
    }

    private static MeasurementPatch ParsePatch(string[] columns, string[] row)
    {
        // Rows with more tokens than columns are accepted and the extra tokens ignored; shorter
        // rows are rejected here, so later index lookups stay inside the row.
        if (row.Length < columns.Length)
        {
            throw new InvalidDataException(
                $"CGATS: Messzeile mit {row.Length} Werten, Format deklariert {columns.Length} Spalten.");
        }

        (double cyanInk, double magentaInk, double yellowInk, double blackInk, bool encoded) =
            ParseCmyk(columns, row);
        var (fromRgb, hasRgb) = ParseRgb(columns, row);
        LabColor? deviceLab = ParseLab(columns, row);

        // Explicit CMYK wins; otherwise RGB is converted to inks. With neither, the row is still
        // valid if it has Lab or XYZ: its inks stay 0,0,0,0 and the colour is carried only by
        // deviceLab.
        if (!encoded)
        {
            if (hasRgb)
            {
                (cyanInk, magentaInk, yellowInk, blackInk) = fromRgb;
            }
            else if (deviceLab is null)
            {
                throw new InvalidDataException("CGATS-Messzeile ohne Spektralwerte, CMYK- und Lab-Spalten.");
            }
        }

        // SAMPLE_ID is used only when the SAMPLE_NAME column is absent; a present but empty
        // SAMPLE_NAME yields an empty name.
        string? name = Text(columns, row, "SAMPLE_NAME") ?? Text(columns, row, "SAMPLE_ID");
        return new MeasurementPatch(
            cyanInk, magentaInk, yellowInk, blackInk, name, deviceLab);
    }

    private static (double c, double m, double y, double k, bool encoded) ParseCmyk(
        string[] columns, string[] row)
    {
        // The four CMYK columns count only as a full set. None means not encoded; one to three
        // throws, so CMYK_C plus CMYK_M alone gives present = 2 and an exception.
        int present = 0;
        foreach (string name in new[] { "CMYK_C", "CMYK_M", "CMYK_Y", "CMYK_K" })
        {
            if (Has(columns, name)) present++;
        }
        if (present == 0)
        {
            return (0, 0, 0, 0, false);
        }
        if (present < 4)
        {
            throw new InvalidDataException($"CGATS: unvollständige Skalen-CMYK-Werte ({present} von 4 vorhanden).");
        }

        // Column cannot miss here because Has confirmed each name. Encoded scales percent to 0..1:
        // "75.5" becomes 0.755, and "120" is clamped to 1.
        double c = Encoded(Column(columns, row, "CMYK_C")!, "CMYK_C");
        double m = Encoded(Column(columns, row, "CMYK_M")!, "CMYK_M");
        double y = Encoded(Column(columns, row, "CMYK_Y")!, "CMYK_Y");
        double k = Encoded(Column(columns, row, "CMYK_K")!, "CMYK_K");
        return (c, m, y, k, true);
    }

    private static ((double c, double m, double y, double k) cmyk, bool valid) ParseRgb(
        string[] columns, string[] row)
    {
        double? red = Number(columns, row, "RGB_R");
        double? green = Number(columns, row, "RGB_G");
        double? blue = Number(columns, row, "RGB_B");
        // RGB counts only when all three columns exist; a partial set is silently ignored, while a
        // present but non-numeric value throws inside Number.
        if (red is not { } r || green is not { } g || blue is not { } b)
        {
            return ((0, 0, 0, 0), false);
        }

        double qr = Math.Clamp(r / 255, 0, 1);
        double qg = Math.Clamp(g / 255, 0, 1);
        double qb = Math.Clamp(b / 255, 0, 1);
        // K is one minus the brightest channel, and C, M and Y are each channel's remaining share.
        // Example: RGB 255,128,0 gives q = 1, 0.502, 0, so K = 0, C = 0, M = 0.498 and Y = 1.
        double k = 1 - Math.Max(qr, Math.Max(qg, qb));
        // Pure black (all channels 0) gives K = 1; the divisions below would then divide by zero,
        // so 0,0,0,1 is returned directly.
        if (k >= 1)
        {
            return ((0, 0, 0, 1), true);
        }
        double cc = (1 - qr - k) / (1 - k);
        double mm = (1 - qg - k) / (1 - k);
        double yy = (1 - qb - k) / (1 - k);
        return ((Math.Clamp(cc, 0, 1), Math.Clamp(mm, 0, 1), Math.Clamp(yy, 0, 1), Math.Clamp(k, 0, 1)), true);
    }

    private static LabColor? ParseLab(string[] columns, string[] row)
    {
        double? labL = Number(columns, row, "LAB_L");
        double? labA = Number(columns, row, "LAB_A");
        double? labB = Number(columns, row, "LAB_B");
        // Lab columns take precedence over XYZ when both triples are complete.
        if (labL is { } l && labA is { } a && labB is { } b)
        {
            return new LabColor(l, a, b);
        }
        double? xyzX = Number(columns, row, "XYZ_X");
        double? xyzY = Number(columns, row, "XYZ_Y");
        double? xyzZ = Number(columns, row, "XYZ_Z");
        if (xyzX is { } x && xyzY is { } y && xyzZ is { } z)
        {
            // Dividing by 100 maps Y = 100 to 1.0 before the conversion to Lab against the D50
            // white point.
            IccLab t = IccColor.XyzToLab(new IccXyz(x / 100, y / 100, z / 100), IccColor.D50);
            return new LabColor(t.L, t.A, t.B);
        }
        // Null means the row has no colorimetric value, so ParsePatch then needs CMYK or RGB.
        return null;
    }

    private static bool Has(string[] columns, string name)
    {
        return Array.FindIndex(columns, c => c.Equals(name, StringComparison.OrdinalIgnoreCase)) >= 0;
    }

    private static double Encoded(string token, string column)
    {
        if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
        {
            throw new InvalidDataException($"CGATS-Spalte \"{column}\": kein Zahlenwert \"{token}\".");
        }
        return Math.Clamp(v / 100, 0, 1);
    }

    private static string Column(string[] columns, string[] row, string name)
    {
        int index = Array.FindIndex(columns, c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            throw new InvalidDataException($"CGATS-Pflichtspalte \"{name}\" fehlt.");
        }
        // The index lies inside the row because ParsePatch has already rejected rows shorter than
        // the column list.
        return row[index];
    }

    /// <summary>
    /// A missing column gives null, but a present unparsable value throws. Parsing uses the
    /// invariant culture, so a decimal point is expected whatever the current culture is.
    /// </summary>
    private static double? Number(string[] columns, string[] row, string name)
    {
        int index = Array.FindIndex(columns, c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return null;
        }
        if (!double.TryParse(row[index], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            throw new InvalidDataException($"CGATS-Spalte \"{name}\": kein Zahlenwert \"{row[index]}\".");
        }
        return value;
    }

    private static string? Text(string[] columns, string[] row, string name)
    {
        int index = Array.FindIndex(columns, c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Only the surrounding double quotes are removed, because Tokens leaves the quote
        // characters in the token.
        return index < 0 ? null : row[index].Trim('"');
    }

    /// <summary>
    /// Splits on whitespace except inside double quotes, and the quotes stay in the token. Example:
    /// 1 "Patch A" 50 gives 1, "Patch A" with its quotes, and 50.
    /// </summary>
    private static string[] Tokens(string line)
    {
        List<string> tokens = new();
        int start = -1;
        bool quoted = false;
        // The extra step at i == line.Length flushes the final token.
        for (int i = 0; i <= line.Length; i++)
        {
            if (i == line.Length || (!quoted && char.IsWhiteSpace(line[i])))
            {
                if (start >= 0)
                {
                    tokens.Add(line[start..i]);
                    start = -1;
                }
                continue;
            }
            if (start < 0)
            {
                start = i;
            }
            // A quote toggles the mode wherever it appears, so an unmatched quote makes the rest
            // of the line a single token.
            if (line[i] == '"')
            {
                quoted = !quoted;
            }
        }
        return tokens.ToArray();
    }
}
