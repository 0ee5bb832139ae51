namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Ein Datensatz einer Serie (ein Brief, eine Rechnung): die Felder mit ihren Namen, ohne
/// Unterschied von Groß-/Kleinschrift.
/// </summary>
public sealed class DataMergeRecord
{
    private readonly Dictionary<string, string> _fields;

    /// <summary>Der Datensatz zu den Feldern (Namen unabhängig von Groß-/Kleinschrift; ein Feld ohne Namen fällt weg, ein fehlender Wert wird leer).</summary>
    public DataMergeRecord(IReadOnlyDictionary<string, string> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // Names that differ only in case collapse into one field, and the later one in the
        // enumeration wins.
        _fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in fields)
        {
            if (name is not null) _fields[name] = value ?? string.Empty;
        }
    }

    /// <summary>Die Feldnamen des Datensatzes.</summary>
    public IReadOnlyCollection<string> FieldNames => _fields.Keys;

    /// <summary>
    /// Der Datensatz als Datenknoten (die Felder als Attribute mit Textwert, nach Namen
    /// geordnet): mit ihm lassen sich Werte und Ausdrücke des Layouts gegen den Datensatz errechnen.
    /// </summary>
    public IDatenKnoten AlsDatenKnoten(string name = "datensatz")
        => DatenKnoten.AusFeldern(name, _fields.OrderBy(f => f.Key, StringComparer.Ordinal)
            .Select(f => new KeyValuePair<string, string>(f.Key, f.Value)), StringComparer.OrdinalIgnoreCase);

    /// <summary>Holt den Wert eines Felds; <b>false</b>, wenn es den nicht gibt.</summary>
    public bool TryGet(string? field, out string value)
    {
        if (field is not null && _fields.TryGetValue(field, out var gefunden))
        {
            value = gefunden;
            return true;
        }
        // A missing field yields an empty string, so only the return value tells it apart from an
        // empty field.
        value = string.Empty;
        return false;
    }

    /// <summary>Ein leerer Datensatz (ohne Felder).</summary>
    public static DataMergeRecord Empty { get; } = new(new Dictionary<string, string>());
}

/// <summary>
/// Eine Serie von <see cref="DataMergeRecord"/>n für den Reihendruck der Vorlagen: die
/// Feldnamen und die Datensätze.
/// </summary>
public sealed class DataMergeSource
{
    /// <summary>Die Serie zu Feldnamen und Datensätzen.</summary>
    public DataMergeSource(IReadOnlyList<string> fieldNames, IReadOnlyList<DataMergeRecord> records)
    {
        ArgumentNullException.ThrowIfNull(fieldNames);
        ArgumentNullException.ThrowIfNull(records);
        FieldNames = fieldNames;
        Records = records;
    }

    /// <summary>Die Feldnamen in der Reihenfolge des Vorkommens.</summary>
    public IReadOnlyList<string> FieldNames { get; }

    /// <summary>Die Datensätze in der Reihenfolge der Quelle.</summary>
    public IReadOnlyList<DataMergeRecord> Records { get; }

    /// <summary>Die Serie aus Datensätzen (Vereinigung ihrer Feldnamen, Reihenfolge des ersten Vorkommens).</summary>
    public static DataMergeSource FromRecords(IEnumerable<IReadOnlyDictionary<string, string>> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var names = new List<string>();
        // "Name" and "name" count as one field name, and the spelling seen first is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var records = new List<DataMergeRecord>();
        foreach (var row in rows)
        {
            // Null rows produce no record at all, not even an empty one.
            if (row is null) continue;
            foreach (var name in row.Keys)
            {
                if (name is not null && seen.Add(name)) names.Add(name);
            }
            records.Add(new DataMergeRecord(row));
        }
        return new DataMergeSource(names, records);
    }

    /// <summary>
    /// Die Feldnamen aus der ersten Zeile, Datensätze folgen (RFC 4180: Anführungszeichen,
    /// verdoppelt für ein Zeichen "). Das Trennzeichen wird aus der Kopfzeile geraten (';'
    /// gewinnt, wenn es dort öfter steht als ',').
    /// </summary>
    public static DataMergeSource FromCsv(string csv, char? delimiter = null)
    {
        // Null or empty text gives a source with no field names and no records.
        if (string.IsNullOrEmpty(csv))
            return new DataMergeSource(Array.Empty<string>(), Array.Empty<DataMergeRecord>());
        // An explicit delimiter skips detection entirely.
        var delim = delimiter ?? DetectDelimiter(csv);
        var rows = ParseRows(csv, delim);
        if (rows.Count == 0)
            return new DataMergeSource(Array.Empty<string>(), Array.Empty<DataMergeRecord>());
        // Header names are kept as they stand, so FieldNames can contain empty names or repeat
        // names.
        var names = rows[0];
        var records = new List<DataMergeRecord>(rows.Count - 1);
        for (var i = 1; i < rows.Count; i++)
        {
            var row = rows[i];
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A short row is padded with empty values, and cells beyond the header are dropped.
            // With repeated names, the later column wins.
            for (var j = 0; j < names.Count; j++)
            {
                var name = names[j];
                // A column without a header name does not become a field.
                if (string.IsNullOrEmpty(name)) continue;
                fields[name] = j < row.Count ? row[j] : string.Empty;
            }
            records.Add(new DataMergeRecord(fields));
        }
        return new DataMergeSource(names, records);
    }

    // Das Trennzeichen aus der Kopfzeile raten: ';' gewinnt, wenn es öfter steht als ',';
    // sonst ','.
    private static char DetectDelimiter(string csv)
    {
        // Only the first line is counted, and quotes are ignored. For example, "a;b,c;d" has 2 ';'
        // and 1 ',' so ';' is chosen. A tie gives ','.
        var end = csv.IndexOfAny(['\r', '\n']);
        var head = end < 0 ? csv : csv[..end];
        return head.Count(ch => ch == ';') > head.Count(ch => ch == ',') ? ';' : ',';
    }

    // Zerlegt den Text in Zeilen und Felder (Zeile 1 = Kopfzeile, weitere = Datensätze).
    // Anführungszeichen umschließen Feldteile; darin steht eine verdoppelte Anführung für ein Zeichen.
    private static List<List<string>> ParseRows(string text, char delim)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new System.Text.StringBuilder();
        void EndField() { row.Add(field.ToString()); field.Clear(); }
        void EndRow()
        {
            EndField();
            // eine Zeile ganz ohne Text (z. B. am Dateiende) nicht als Zeile werten
            if (row.Count > 1 || row[0].Length > 0) rows.Add(row);
            row = new List<string>();
        }
        var inQuotes = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // Inside quotes, delimiters and line breaks are field text.
            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; } // doppelte Quote: ein Zeichen
                    else inQuotes = false; // geschlossene Quote
                }
                else field.Append(ch);
                continue;
            }
            switch (ch)
            {
                case '\r':
                    // CRLF counts as one break, and a lone CR also ends the row.
                    if (i + 1 < text.Length && text[i + 1] == '\n') i++; // \r\n
                    EndRow();
                    break;
                case '\n':
                    EndRow();
                    break;
                // A quote opens a quoted section anywhere in a field, and the quote characters are
                // not kept. For example, ab"c,d"e becomes one field "abc,de".
                case '"':
                    inQuotes = true;
                    break;
                default:
                    if (ch == delim) EndField();
                    else field.Append(ch);
                    break;
            }
        }
        // This keeps a last row that has no line break after it. After a final line break, nothing
        // is pending, so no extra row appears. An unclosed quote takes the rest of the text into
        // the last field.
        if (field.Length > 0 || row.Count > 0) EndRow();
        return rows;
    }
}
