using AlnoTo.Layout.Vorlagen;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Serienbrief-Rendern (DataMerge): rendert ein <see cref="FlowDocument"/>-Layout genau
/// **einmal** und fuellt nach der Paginierung je Datensatz die Platzhalter
/// (<c>&lt;&lt;Spalte&gt;&gt;</c>) auf jeder Seite.
/// </summary>
public static class DataMerge
{
    /// <summary>
    /// Erzeugt den Serienbrief: je <see cref="DataMergeRecord"/> von
    /// <paramref name="source"/> eine Folge **von demselben Ursprung** abgeleiteter
    /// Blaetter, hintereinander.
    /// </summary>
    public static byte[] Generate(FlowDocument template, DataMergeSource source)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(source);

        // The capacity is at least 1 because an empty source still gets one transform.
        var transforms = new List<Func<string, string>>(Math.Max(1, source.Records.Count));

        // Datensatz fuer die Closure festhalten
        foreach (var record in source.Records)
        {
            var captured = record;
            transforms.Add(text => Substitute(text, captured));
        }

        // With no records, one copy is produced with every placeholder replaced by an empty
        // string, so the output is never without sheets.
        if (transforms.Count == 0)
        {
            transforms.Add(text => Substitute(text, DataMergeRecord.Empty));
        }

        return FlowDocumentPdf.RenderMerged(template, transforms);
    }

    // Platzhalter der Form <<Spaltenname>>; nicht aufgeloeste werden
    // durch eine leere Zeichenkette ersetzt. internal fuer die Pruefungen.
    internal static string Substitute(string text, DataMergeRecord record)
    {
        // Null, empty text and text without "<<" are returned as the same instance.
        if (string.IsNullOrEmpty(text) || text.IndexOf("<<", StringComparison.Ordinal) < 0)
        {
            return text;
        }

        var sb = new System.Text.StringBuilder(text.Length);
        var i = 0;

        while (i < text.Length)
        {
            var open = text.IndexOf("<<", i, StringComparison.Ordinal);

            if (open < 0)
            {
                sb.Append(text, i, text.Length - i);
                break;
            }

            var close = text.IndexOf(">>", open + 2, StringComparison.Ordinal);

            // An opening "<<" without a later ">>" is kept verbatim, together with the rest of the
            // text.
            if (close < 0)
            {
                sb.Append(text, i, text.Length - i);
                break;
            }

            sb.Append(text, i, open - i);
            // The name is trimmed, so "<< Name >>" looks up "Name". With Name = Anna, "Hallo
            // <<Name>>!" becomes "Hallo Anna!", and an unknown name becomes "".
            var name     = text[(open + 2) .. close].Trim();
            var resolved = record.TryGet(name, out var value) ? value : string.Empty;
            sb.Append(resolved);
            // Scanning resumes after ">>", so a substituted value that itself contains "<<x>>"
            // stays literal.
            i = close + 2;
        }

        return sb.ToString();
    }
}
