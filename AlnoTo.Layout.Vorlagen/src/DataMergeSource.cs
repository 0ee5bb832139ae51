/*
 * Builds a mail-merge data source of ordered field names and records, either from rows already
 * keyed by field name or from CSV text. FromCsv takes the delimiter from the caller or from
 * DetectDelimiter, splits the whole text into rows of cells with SplitRows, takes the first row as
 * field names, and turns each later row into a case-insensitive name-to-value dictionary.
 * FromRecords instead collects field names across all rows in order of first appearance. Both pass
 * their lists to the constructor, which only rejects null.
 */
using System.Text;

namespace AlnoTo.Layout.Vorlagen;





/// <summary>Datenquelle für einen Serienbrief: benannte Felder + geordnete Datensätze.</summary>
public sealed class DataMergeSource
{
    private readonly System.Collections.Generic.IReadOnlyList<string> feldnamen;
    private readonly System.Collections.Generic.IReadOnlyList<DataMergeRecord> datensaetze;


    /// <summary>Initialisiert die Quelle aus einer Feldliste und Datensätzen.</summary>
    public DataMergeSource(System.Collections.Generic.IReadOnlyList<string> fieldNames, System.Collections.Generic.IReadOnlyList<DataMergeRecord> records)
    {
        System.ArgumentNullException.ThrowIfNull(fieldNames, nameof(fieldNames));
        System.ArgumentNullException.ThrowIfNull(records, nameof(records));
        feldnamen = fieldNames;
        datensaetze = records;
    }

    /// <summary>Feldnamen (Spaltenköpfe) in Reihenfolge.</summary>
    public System.Collections.Generic.IReadOnlyList<string> FieldNames => feldnamen;

    /// <summary>Datensätze (eine Seite je Satz).</summary>
    public System.Collections.Generic.IReadOnlyList<DataMergeRecord> Records => datensaetze;

    /// <summary>Baut eine Quelle aus bereits aufgelösten Datensätzen (<c>Feldname → Wert</c>). Die Feldnamen werden in der Reihenfolge ihres ersten Auftretens aufgenommen.</summary>
    public static DataMergeSource FromRecords(System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyDictionary<string, string>> rows)
    {
        System.ArgumentNullException.ThrowIfNull(rows, nameof(rows));
        System.Collections.Generic.List<string> felder = [];
        // The set is case-insensitive, so "Name" and "NAME" count as one field and the first
        // spelling seen is the one listed.
        System.Collections.Generic.HashSet<string> bereits = new(System.StringComparer.OrdinalIgnoreCase);
        System.Collections.Generic.List<DataMergeRecord> saetze = [];
        foreach (System.Collections.Generic.IReadOnlyDictionary<string, string> zeile in rows)
        {
            // Null rows are skipped and produce no record.
            if (zeile is null)
            {
                continue;
            }
            foreach (string feldname in zeile.Keys)
            {
                // Null keys are passed over; Add returns false for a name already listed, which
                // keeps each field listed once.
                if (feldname is not null && bereits.Add(feldname))
                {
                    felder.Add(feldname);
                }
            }
            saetze.Add(new DataMergeRecord(zeile));
        }

        return new DataMergeSource(felder, saetze);
    }

    /// <summary>Baut eine Quelle aus einem CSV-Text — die erste Zeile enthält die Feldnamen. Das Trenn­zeichen (<c>,</c> oder <c>;</c>, Letzteres üblich in deutschsprachigen Exporten) wird ohne Angabe automatisch ermittelt, und feldweises Quoting mit doppelten Anführungszeichen wird unterstützt.</summary>
    public static DataMergeSource FromCsv(string csv, System.Nullable<char> delimiter = null)
    {
        // Null or empty text gives a source with no fields and no records.
        if (string.IsNullOrEmpty(csv))
        {
            return new DataMergeSource(System.Array.Empty<string>(), System.Array.Empty<DataMergeRecord>());
        }

        char trennzeichen = delimiter ?? DetectDelimiter(csv);
        System.Collections.Generic.List<System.Collections.Generic.List<string>> zeilen = SplitRows(csv, trennzeichen);
        // Text made only of blank lines yields no rows, because SplitRows drops them.
        if (zeilen.Count == 0)
        {
            return new DataMergeSource(System.Array.Empty<string>(), System.Array.Empty<DataMergeRecord>());
        }

        System.Collections.Generic.List<string> felder = zeilen[0];
        // The first row is the header, so there is one record fewer than rows; Count is at least
        // one here.
        System.Collections.Generic.List<DataMergeRecord> saetze = new(zeilen.Count - 1);
        for (int index = 1; index < zeilen.Count; index++)
        {
            System.Collections.Generic.List<string> zellen = zeilen[index];
            System.Collections.Generic.Dictionary<string, string> satz = new(System.StringComparer.OrdinalIgnoreCase);
            // The loop runs over the header, not over the cells, so cells beyond the header width
            // are ignored and missing trailing cells become empty strings: header a;b;c with row
            // 1;2 gives c = "".
            for (int spalte = 0; spalte < felder.Count; spalte++)
            {
                string feldname = felder[spalte];
                // Columns with an empty header are left out of the record but still appear in
                // FieldNames.
                if (string.IsNullOrEmpty(feldname))
                {
                    continue;
                }
                // Indexer assignment is used instead of Add, so a repeated header name (compared
                // case-insensitively) does not throw; the later column's value wins.
                satz[feldname] = spalte < zellen.Count ? zellen[spalte] : string.Empty;
            }
            saetze.Add(new DataMergeRecord(satz));
        }

        return new DataMergeSource(felder, saetze);
    }

    /// <summary>Ermittelt das Trennzeichen aus der ersten Zeile (<c>;</c> bei Mehrheit der Semikolons, sonst <c>,</c>, auch bei Stimmengleichheit).</summary>
    private static char DetectDelimiter(string csv)
    {
        // Only the header line up to the first CR or LF is counted: "a;b;c,d" has 2 semicolons
        // against 1 comma and gives ';', while "a;b,c" ties and gives ','.
        int zeilenende = csv.IndexOfAny(new[] { '\r', '\n' });
        string kopfzeile = zeilenende < 0 ? csv : csv.Substring(0, zeilenende);
        int semikolons = System.Linq.Enumerable.Count(kopfzeile, zeichen => zeichen == ';');
        int kommas = System.Linq.Enumerable.Count(kopfzeile, zeichen => zeichen == ',');
        return semikolons > kommas ? ';' : ',';
    }

    /// <summary>Zeilenweise Zerlegung mit feldweisem Quoting und doppeltem Anführungszeichen als Escape. Leere Zeilen entstehen nicht.</summary>
    private static System.Collections.Generic.List<System.Collections.Generic.List<string>> SplitRows(string text, char trennzeichen)
    {
        System.Collections.Generic.List<System.Collections.Generic.List<string>> rows = [];
        System.Collections.Generic.List<string> currentRow = [];
        StringBuilder cellText = new();
        // While this is set, delimiters and line breaks are kept as cell text.
        bool imZitat = false;
        for (int index = 0; index < text.Length; index++)
        {
            char zeichen = text[index];
            if (imZitat)
            {
                if (zeichen == '"')
                {
                    // A doubled quote inside quotes is an escaped quote, so "a""b" yields a"b;
                    // advancing index consumes the second quote.
                    if (index + 1 < text.Length && text[index + 1] == '"')
                    {
                        cellText.Append('"');
                        index++;
                    }
                    else
                    {
                        imZitat = false;
                    }
                    continue;
                }
                cellText.Append(zeichen);
                continue;
            }
            switch (zeichen)
            {
                case '\r':
                    // CRLF counts as a single line break, so it does not produce an extra blank
                    // row.
                    if (index + 1 < text.Length && text[index + 1] == '\n')
                    {
                        index++;
                    }
                    EndRow();
                    continue;
                case '\n':
                    EndRow();
                    continue;
                // A quote outside quoting opens a quoted section at any position in the cell, not
                // only at its start, and the quote character itself is not kept.
                case '"':
                    imZitat = true;
                    continue;
            }
            if (zeichen == trennzeichen)
            {
                EndCell();
                continue;
            }
            cellText.Append(zeichen);
        }

        // This flushes the last row when the text does not end with a line break, so "a,b" with no
        // newline still gives one row.
        if (cellText.Length > 0 || currentRow.Count > 0)
        {
            EndRow();
        }

        return rows;

        void EndCell()
        {
            currentRow.Add(cellText.ToString());
            cellText.Clear();
        }

        void EndRow()
        {
            EndCell();
            // EndCell always leaves at least one cell, so index 0 exists. A row that is a single
            // empty cell (a blank line) is discarded, while "," with two empty cells is kept.
            if (currentRow.Count > 1 || currentRow[0].Length > 0)
            {
                rows.Add(currentRow);
            }

            // A new list is needed because the finished one is now held by rows.
            currentRow = [];
        }
    }
}
