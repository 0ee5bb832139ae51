/*
 * Turns the text of a CGATS measurement file into a list of MeasurementPatch values, one per data
 * row, in file order. Read walks the lines as a small state machine: it collects column names from
 * the format block and passes each tokenized data line, with those names, to ReadRow. ReadRow
 * looks up every value by column name and asks ReadCmyk, ReadRgbAsCmyk and ReadLab for the colour.
 * Full CMYK comes first, then RGB converted to CMYK, and Lab or XYZ becomes the measured colour.
 * Malformed input ends in InvalidDataException rather than a partial result.
 */
namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Liest eine mit einem Farbmessgerät aufgenommene Messkartentabelle im CGATS-Datenformat.
/// Unbekannte Spalten werden übergangen; die Reihenfolge der Datenzeilen wird beibehalten.
/// </summary>
public static class CgatsReader
{
  /// <summary>
  /// Splitting on '\n' and then trimming each line also drops a trailing '\r', so LF and CRLF files
  /// read the same. Lines outside both blocks, such as header keywords, match no branch and are
  /// ignored. Rows from several data blocks all go into the same list.
  /// </summary>
  public static System.Collections.Generic.IReadOnlyList<MeasurementPatch> Read(string cgatsText)
  {
    ArgumentNullException.ThrowIfNull(cgatsText);
    string[] lines = cgatsText.Split('\n');
    string[]? format = null;
    bool inFormat = false;
    bool inData = false;
    var rows = new System.Collections.Generic.List<MeasurementPatch>();
    foreach (string raw in lines)
    {
      string line = raw.Trim();
      if (line.Length == 0)
      {
        continue;
      }

      if (line.Equals("BEGIN_DATA_FORMAT", System.StringComparison.OrdinalIgnoreCase))
      {
        inFormat = true;
        // Resetting format means a later BEGIN_DATA_FORMAT block replaces the earlier column names
        // instead of extending them.
        format = null;
        continue;
      }

      if (line.Equals("END_DATA_FORMAT", System.StringComparison.OrdinalIgnoreCase))
      {
        inFormat = false;
        continue;
      }

      if (line.Equals("BEGIN_DATA", System.StringComparison.OrdinalIgnoreCase))
      {
        inData = true;
        continue;
      }

      if (line.Equals("END_DATA", System.StringComparison.OrdinalIgnoreCase))
      {
        inData = false;
        continue;
      }

      if (inFormat)
      {
        // Column names may span several lines; they are appended in order.
        format = format == null
            ? Tokenize(line)
            : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(format, Tokenize(line)));
      }
      else if (inData)
      {
        // This throws only when a data line arrives before any format line has been seen, because
        // ReadRow finds values through the column names.
        if (format == null)
        {
          throw new System.IO.InvalidDataException("CGATS: BEGIN_DATA vor BEGIN_DATA_FORMAT — die Spaltennamen fehlen.");
        }

        rows.Add(ReadRow(format, Tokenize(line)));
      }
    }

    // These checks run after the loop, so a file without a format block, or with one but no data
    // rows, fails even though no single line was malformed.
    if (format == null)
    {
      throw new System.IO.InvalidDataException("CGATS: kein BEGIN_DATA_FORMAT/END_DATA_FORMAT-Block gefunden.");
    }

    if (rows.Count == 0)
    {
      throw new System.IO.InvalidDataException("CGATS: keine Datenzeilen zwischen BEGIN_DATA und END_DATA.");
    }

    return rows;
  }

  private static MeasurementPatch ReadRow(string[] format, string[] values)
  {
    // Jede Datenzeile muss mindestens so viele Werte tragen, wie das Format Spalten nennt.
    if (values.Length < format.Length)
    {
      throw new System.IO.InvalidDataException($"CGATS: eine Datenzeile hat {values.Length} Werte, das Format nennt aber {format.Length} Spalten.");
    }

    (double c, double m, double y, double k, bool hadCmyk) = ReadCmyk(format, values);
    (System.ValueTuple<double, double, double, double> rgb, bool hadRgb) = ReadRgbAsCmyk(format, values);
    LabColor? lab = ReadLab(format, values);

    // Without full CMYK, an RGB triple is converted and used. If only Lab or XYZ is present, c, m,
    // y and k stay 0 from ReadCmyk's empty result and the patch carries just the measured colour.
    if (!hadCmyk)
    {
      if (hadRgb)
      {
        (c, m, y, k) = rgb;
      }
      else if (lab == null)
      {
        throw new System.IO.InvalidDataException("CGATS: eine Datenzeile trägt keine verwertbare Farbe (weder volles CMYK/RGB noch Lab/XYZ).");
      }
    }

    // SAMPLE_NAME wins over SAMPLE_ID; if neither column exists, the name is null.
    string? name = OptionalString(format, values, "SAMPLE_NAME") ?? OptionalString(format, values, "SAMPLE_ID");
    return new MeasurementPatch(c, m, y, k, name, lab);
  }

  private static (double C, double M, double Y, double K, bool HadCmyk) ReadCmyk(
      string[] format,
      string[] values)
  {
    // A partial CMYK set is an error here, whereas a partial RGB or Lab set is just treated as
    // absent.
    int present = 0;
    foreach (string name in new[] { "CMYK_C", "CMYK_M", "CMYK_Y", "CMYK_K" })
    {
      if (HasColumn(format, name))
      {
        present++;
      }
    }

    if (present == 0)
    {
      return (0d, 0d, 0d, 0d, false);
    }

    if (present < 4)
    {
      throw new System.IO.InvalidDataException($"CGATS: unvollständige CMYK-Spalten ({present} von 4) — es müssen alle vier oder keine sein.");
    }

    // Percent maps values to 0–1: 50 gives 0.5, and 120 is clamped to 1.
    return (Percent(GetColumn(format, values, "CMYK_C"), "CMYK_C"),
            Percent(GetColumn(format, values, "CMYK_M"), "CMYK_M"),
            Percent(GetColumn(format, values, "CMYK_Y"), "CMYK_Y"),
            Percent(GetColumn(format, values, "CMYK_K"), "CMYK_K"),
            true);
  }

  private static ((double C, double M, double Y, double K) Cmyk, bool Valid) ReadRgbAsCmyk(
      string[] format,
      string[] values)
  {
    double? rStar = OptionalColumn(format, values, "RGB_R");
    double? gStar = OptionalColumn(format, values, "RGB_G");
    double? bStar = OptionalColumn(format, values, "RGB_B");
    if (rStar == null || gStar == null || bStar == null)
    {
      return ((0d, 0d, 0d, 0d), false);
    }

    // Example: R=255, G=128, B=0 gives r=1, g≈0.502 and b=0. Then k=1−1=0, so c=0, m≈0.498 and
    // y=1.
    double r = System.Math.Clamp(rStar.Value / 255d, 0d, 1d);
    double g = System.Math.Clamp(gStar.Value / 255d, 0d, 1d);
    double b = System.Math.Clamp(bStar.Value / 255d, 0d, 1d);
    double k = 1d - System.Math.Max(r, System.Math.Max(g, b));
    // Pure black (all channels 0) gives k=1, which would make denomK zero, so plain K is returned
    // directly.
    if (k >= 1d)
    {
      return ((0d, 0d, 0d, 1d), true);
    }

    double denomK = 1d - k;
    double c = (1d - r - k) / denomK;
    double m = (1d - g - k) / denomK;
    double y = (1d - b - k) / denomK;
    return ((System.Math.Clamp(c, 0d, 1d), System.Math.Clamp(m, 0d, 1d), System.Math.Clamp(y, 0d, 1d), System.Math.Clamp(k, 0d, 1d)), true);
  }

  private static LabColor? ReadLab(string[] format, string[] values)
  {
    double? l = OptionalColumn(format, values, "LAB_L");
    double? a = OptionalColumn(format, values, "LAB_A");
    double? labB = OptionalColumn(format, values, "LAB_B");
    // Complete Lab columns win over XYZ when both sets exist; an incomplete set of either kind
    // counts as missing.
    if (l != null && a != null && labB != null)
    {
      return new LabColor(l.Value, a.Value, labB.Value);
    }

    double? x = OptionalColumn(format, values, "XYZ_X");
    double? y = OptionalColumn(format, values, "XYZ_Y");
    double? z = OptionalColumn(format, values, "XYZ_Z");
    if (x != null && y != null && z != null)
    {
      // XYZ (0–100) unter D50 nach Lab umrechnen.
      AlnoTo.Imaging.Farbe.IccLab rein = AlnoTo.Imaging.Farbe.IccColor.XyzToLab(
          new AlnoTo.Imaging.Farbe.IccXyz(x.Value / 100d, y.Value / 100d, z.Value / 100d), AlnoTo.Imaging.Farbe.IccColor.D50);
      return new LabColor(rein.L, rein.A2, rein.B);
    }

    return null;
  }

  /// <summary>
  /// Column names compare case-insensitively, and with duplicate names the first match counts.
  /// GetColumn, OptionalColumn and OptionalString use the same rule, so they all agree on the
  /// index.
  /// </summary>
  private static bool HasColumn(string[] format, string name) =>
      System.Array.FindIndex(format, f => f.Equals(name, System.StringComparison.OrdinalIgnoreCase)) >= 0;

  private static double Percent(string token, string column)
  {
    if (!double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
    {
      throw new System.IO.InvalidDataException($"CGATS: Spalte {column} ist nicht numerisch: '{token}'.");
    }

    // Parsing uses the invariant culture, so a decimal comma such as "12,5" fails and throws
    // instead of being read as 12.5.
    return System.Math.Clamp(value / 100d, 0d, 1d);
  }

  private static string GetColumn(string[] format, string[] values, string name)
  {
    int index = System.Array.FindIndex(format, f => f.Equals(name, System.StringComparison.OrdinalIgnoreCase));
    if (index < 0)
    {
      throw new System.IO.InvalidDataException($"CGATS: die Pflichtspalte {name} fehlt im Datenformat.");
    }

    return values[index];
  }

  private static double? OptionalColumn(string[] format, string[] values, string name)
  {
    int index = System.Array.FindIndex(format, f => f.Equals(name, System.StringComparison.OrdinalIgnoreCase));
    if (index < 0)
    {
      return null;
    }

    // A column that exists but holds no number throws here, so an unreadable RGB or Lab value
    // fails the whole row instead of being skipped.
    if (!double.TryParse(values[index], System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out double value))
    {
      throw new System.IO.InvalidDataException($"CGATS: Spalte {name} ist nicht numerisch: '{values[index]}'.");
    }

    return value;
  }

  private static string? OptionalString(string[] format, string[] values, string name)
  {
    int index = System.Array.FindIndex(format, f => f.Equals(name, System.StringComparison.OrdinalIgnoreCase));
    // Tokenize keeps the quote characters, so they are stripped here: the token "Patch 1" with its
    // quotes becomes Patch 1.
    return index < 0 ? null : values[index].Trim('"');
  }

  /// <summary>
  /// Splits on any run of whitespace outside double quotes; empty entries are dropped. Quotes
  /// stay part of the token.
  /// </summary>
  private static string[] Tokenize(string line)
  {
    var tokens = new System.Collections.Generic.List<string>();
    var current = new System.Text.StringBuilder();
    bool inQuotes = false;
    foreach (char ch in line)
    {
      // Example: A1 "Patch 1" 50 gives three tokens: A1, the quoted "Patch 1" with its quotes, and
      // 50. An unclosed quote makes the rest of the line one token.
      if (ch == '"')
      {
        inQuotes = !inQuotes;
        current.Append(ch);
      }
      else if (!inQuotes && char.IsWhiteSpace(ch))
      {
        if (current.Length > 0)
        {
          tokens.Add(current.ToString());
          current.Clear();
        }
      }
      else
      {
        current.Append(ch);
      }
    }

    // The trimmed line ends without whitespace, so the last token is still in the builder and is
    // added here.
    if (current.Length > 0)
    {
      tokens.Add(current.ToString());
    }

    return tokens.ToArray();
  }
}
