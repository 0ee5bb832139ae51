/*
 * Reads the result sets of an Anweisungslauf through the DbDataReader API. Beginne loads the first
 * Ergebnismenge and NextResult pulls each following one, Read moves that set's cursor onto a row
 * of Wert entries, and the typed getters convert those storage-class values only when asked. The
 * reader shares state with its SqliteConnection: Close clears the connection's Leser slot if it
 * still points here, and closes the connection when CloseConnection was requested. Read also
 * records, per column, the last non-NULL storage class seen, so GetFieldType can still answer on a
 * NULL cell. GetSchemaTable and GetColumnSchema build on column origin metadata and, for untyped
 * columns, on an extra query run on the same connection.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Schema;
using Wellavik.Data.Sqlite.Sql;

namespace Wellavik.Data.Sqlite;

/// <summary>
/// Liest die Ergebnismengen einer Anweisung;
/// die Zeilen sind Materialisierungen des Cursors darunter.
/// </summary>
public sealed class SqliteDataReader : DbDataReader, IDbColumnSchemaGenerator
{
    private readonly SqliteCommand? _befehl;
    private readonly SqliteConnection _verbindung;
    /// <summary>
    /// Source of the result sets; each NaechsteMenge call takes the next one, and a null return
    /// means the run has no more.
    /// </summary>
    private readonly Anweisungslauf _lauf;
    /// <summary>
    /// Flags checked in three places: SingleRow in Read, SingleResult in NextResult and
    /// CloseConnection in Close.
    /// </summary>
    private readonly CommandBehavior _verhalten;
    private readonly Timer? _uhr;
    /// <summary>
    /// The current result set; it is null before Beginne, after the last set, after Close, and once
    /// SingleResult has cut the sequence off.
    /// </summary>
    private Ergebnismenge? _menge;
    /// <summary>
    /// Whether Read has been called on the current set; NaechsteMenge resets it, and together with
    /// SingleRow it makes every Read after the first return false.
    /// </summary>
    private bool _gelesen;
    /// <summary>
    /// Whether the cursor stands on a valid row; Roh refuses to return values while this is false.
    /// </summary>
    private bool _zeile;
    private bool _geschlossen;
    /// <summary>
    /// Number of result sets opened so far; the SingleResult check in NextResult needs it to be
    /// above zero, so only the first set is ever returned.
    /// </summary>
    private int _mengen;
    /// <summary>
    /// Column layout of the schema table in this order; GetSchemaTable creates exactly these
    /// columns, and Spaltenbeschreibung reads them back by name, DataTypeName being the only name
    /// not taken from the standard constants.
    /// </summary>
    private static readonly (string Name, Type Typ)[] Schemakopf =
    [
        (SchemaTableColumn.ColumnName, typeof(string)),
        (SchemaTableColumn.ColumnOrdinal, typeof(int)),
        (SchemaTableColumn.ColumnSize, typeof(int)),
        (SchemaTableColumn.NumericPrecision, typeof(short)),
        (SchemaTableColumn.NumericScale, typeof(short)),
        (SchemaTableColumn.IsUnique, typeof(bool)),
        (SchemaTableColumn.IsKey, typeof(bool)),
        (SchemaTableOptionalColumn.BaseServerName, typeof(string)),
        (SchemaTableOptionalColumn.BaseCatalogName, typeof(string)),
        (SchemaTableColumn.BaseColumnName, typeof(string)),
        (SchemaTableColumn.BaseSchemaName, typeof(string)),
        (SchemaTableColumn.BaseTableName, typeof(string)),
        (SchemaTableColumn.DataType, typeof(Type)),
        ("DataTypeName", typeof(string)),
        (SchemaTableColumn.AllowDBNull, typeof(bool)),
        (SchemaTableColumn.IsAliased, typeof(bool)),
        (SchemaTableColumn.IsExpression, typeof(bool)),
        (SchemaTableOptionalColumn.IsAutoIncrement, typeof(bool)),
        (SchemaTableColumn.IsLong, typeof(bool)),
    ];
    // Zuletzt gesehene Speicherklasse je Spalte der aktuellen Ergebnismenge.
    private Speicherklasse?[] _typen = [];

    /// <summary>
    /// Only stores its arguments; no result set is loaded until the connection code calls Beginne.
    /// </summary>
    internal SqliteDataReader(SqliteCommand? befehl, SqliteConnection verbindung,
        Anweisungslauf lauf, CommandBehavior verhalten, Timer? uhr)
    {
        _befehl = befehl;
        _verbindung = verbindung;
        _lauf = lauf;
        _verhalten = verhalten;
        _uhr = uhr;
    }

    public override int Depth => 0;
    /// <summary>
    /// Throws once closed, and gives 0 rather than throwing when no result set is current, unlike
    /// the getters that go through Menge.
    /// </summary>
    public override int FieldCount => _geschlossen ? throw Geschlossen() : _menge?.Namen.Length ?? 0;
    public override bool HasRows => _menge?.HatZeilen ?? false;
    public override bool IsClosed => _geschlossen;
    /// <summary>
    /// Always -1; the row count of the statement is not passed through this reader.
    /// </summary>
    public override int RecordsAffected => -1;
    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));

    /// <summary>
    /// Loads the first result set and must run once after construction, otherwise Menge throws for
    /// every column access.
    /// </summary>
    internal void Beginne()
    {
        // Scheitert die erste Ergebnismenge, wird der Leser wieder geschlossen.
        try
        {
            NaechsteMenge();
        }
        catch
        {
            Close();
            throw;
        }
    }

    /// <summary>Rückt zur nächsten Zeile der aktuellen Ergebnismenge vor.</summary>
    public override bool Read()
    {
        if (_geschlossen)
        {
            throw Geschlossen();
        }

        // The && binds tighter than ||, so this means no set at all, or SingleRow with a Read
        // already done; in both cases the cursor is not touched.
        if (_menge is null || (_verhalten & CommandBehavior.SingleRow) != 0 && _gelesen)
        {
            _zeile = false;
            return false;
        }
        _gelesen = true;
        _zeile = _menge.Naechste();
        // Writes into _typen by column index, and _typen was sized from Namen when the set was
        // opened.
        if (_zeile && _menge.Zeile is {} zeile)
        {
            for (var i = 0; i < zeile.Length; i++)
            {
                // NULL behält den zuletzt gesehenen Typ der Spalte.
                if (!zeile[i].IstNull)
                {
                    _typen[i] = zeile[i].Klasse;
                }
            }
        }
        return _zeile;
    }

    /// <summary>Zur nächsten Ergebnismenge.</summary>
    public override bool NextResult()
    {
        if (_geschlossen)
        {
            throw Geschlossen();
        }
        // With SingleResult, after the first set the current one is disposed and false returned
        // without asking _lauf for more.
        if ((_verhalten & CommandBehavior.SingleResult) != 0 && _mengen > 0)
        {
            _menge?.Dispose();
            _menge = null;
            return false;
        }
        return NaechsteMenge();
    }

    /// <summary>Bricht eine noch verarbeitete Ergebnismenge ab.</summary>
    public override void Close()
    {
        if (_geschlossen)
        {
            return;
        }
        // The flag is set first so that a nested or repeated Close returns early; the finally
        // block still releases the timer and the connection slot if disposing the set throws.
        _geschlossen = true;
        try
        {
            _menge?.Dispose();
        }
        finally
        {
            _menge = null;
            _uhr?.Dispose();
            // The Leser slot is cleared only if this reader is the one registered, so closing an
            // older reader leaves a newer one attached.
            if (ReferenceEquals(_verbindung.Leser, this))
            {
                _verbindung.Leser = null;
            }
            if ((_verhalten & CommandBehavior.CloseConnection) != 0)
            {
                _verbindung.Close();
            }
        }
    }

    /// <summary>
    /// Close runs only on the disposing path; the finalizer path reaches only the base call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Close();
        }
        base.Dispose(disposing);
    }

    public override string GetName(int ordinal) => Menge().Namen[Pruefe(ordinal)];

    /// <summary>
    /// Two passes: an exact ordinal match wins, and only then is case ignored. Example: names
    /// ["Id","id"] with "id" give 1 in the first pass, while "ID" matches nothing exactly and gives
    /// 0 in the second.
    /// </summary>
    public override int GetOrdinal(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var namen = Menge().Namen;
        for (var i = 0; i < namen.Length; i++)
        {
            if (string.Equals(namen[i], name, StringComparison.Ordinal))
            {
                return i;
            }
        }
        for (var i = 0; i < namen.Length; i++)
        {
            if (string.Equals(namen[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        throw new ArgumentOutOfRangeException(nameof(name), name, $"Es gibt keine Spalte „{name}“.");
    }

    /// <summary>
    /// Prefers the declared type of the origin column; otherwise the name comes from the storage
    /// class of the current row value. With no current row, Vorschau yields NULL, which falls to
    /// "BLOB".
    /// </summary>
    public override string GetDataTypeName(int ordinal)
    {
        var menge = Menge();
        Pruefe(ordinal);
        var h = menge.Herkunft(ordinal);
        if (h?.Typ is { Length: > 0 } typ)
        {
            return h.Typ;
        }
        return Vorschau(ordinal).Klasse switch
        {
            Speicherklasse.Ganzzahl => "INTEGER",
            Speicherklasse.Real => "REAL",
            Speicherklasse.Text => "TEXT",
            _ => "BLOB",
        };
    }

    [return: DynamicallyAccessedMembers(
        DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
    public override Type GetFieldType(int ordinal)
    {
        // Order of sources: the current value, then the last non-NULL class seen, then the
        // declared name through Typ. Example: an untyped column that has only held NULL gets
        // "BLOB" from GetDataTypeName, so byte[].
        Menge();
        Pruefe(ordinal);
        // Zuerst der Wert im aktuellen Datensatz, dann der zuletzt gesehene Typ der Spalte.
        var v = Vorschau(ordinal);
        if (!v.IstNull)
        {
            return Clrtyp(v.Klasse);
        }
        if (_typen[ordinal] is {} gemerkt)
        {
            return Clrtyp(gemerkt);
        }
        // Ohne jeden gesehenen Wert gilt der deklarierte Typname.
        return Typ(GetDataTypeName(ordinal));
    }

    /// <summary>
    /// Checks the raw cell without loading an out-of-row value, but still throws when there is no
    /// current row.
    /// </summary>
    public override bool IsDBNull(int ordinal) => Roh(ordinal).IstNull;

    /// <summary>
    /// Goes through Wert, so an out-of-row value is loaded in full; text is decoded from UTF-8 and
    /// NULL becomes DBNull.Value.
    /// </summary>
    public override object GetValue(int ordinal)
    {
        var w = Wert(ordinal);
        return w.Klasse switch
        {
            Speicherklasse.Null => DBNull.Value,
            Speicherklasse.Ganzzahl => w.AlsGanzzahl,
            Speicherklasse.Real => w.AlsReal,
            Speicherklasse.Text => Encoding.UTF8.GetString(w.AlsUtf8),
            _ => w.AlsBlob,
        };
    }

    /// <summary>
    /// Fills min(values.Length, FieldCount) slots. Example: a 2-slot array against 5 columns gives
    /// 2, and the other columns are not read.
    /// </summary>
    public override int GetValues(object[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var anzahl = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < anzahl; i++)
        {
            values[i] = GetValue(i);
        }
        return anzahl;
    }

    // Typisierte Getter; ein NULL-Wert wirft InvalidOperationException.
    public override bool GetBoolean(int ordinal) => GetInt64(ordinal) != 0;
    /// <summary>
    /// The narrowing getters use checked casts, so a stored 300 read as a byte throws
    /// OverflowException.
    /// </summary>
    public override byte GetByte(int ordinal) => checked((byte)GetInt64(ordinal));
    public override short GetInt16(int ordinal) => checked((short)GetInt64(ordinal));
    public override int GetInt32(int ordinal) => checked((int)GetInt64(ordinal));
    /// <summary>
    /// Ganz converts by storage class: integers pass through, reals go through
    /// Umwandlung.RealZuGanzzahl, and text or blob bytes are parsed as text.
    /// </summary>
    public override long GetInt64(int ordinal) => Ganz(NichtNull(ordinal));
    /// <summary>
    /// This narrowing from double is unchecked, unlike the integer getters.
    /// </summary>
    public override float GetFloat(int ordinal) => (float)GetDouble(ordinal);
    public override double GetDouble(int ordinal) => Gleit(NichtNull(ordinal));

    // Dezimalzahlen werden aus dem Text mit invarianter Kultur gelesen.
    public override decimal GetDecimal(int ordinal) =>
        decimal.Parse(GetString(ordinal),
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
            NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign |
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands |
            NumberStyles.AllowExponent, CultureInfo.InvariantCulture);

    /// <summary>
    /// Integers are formatted with the invariant culture, reals by Umwandlung.RealText, and text or
    /// blob bytes are decoded as UTF-8.
    /// </summary>
    public override string GetString(int ordinal) => Text(NichtNull(ordinal));

    public override char GetChar(int ordinal)
    {
        var w = NichtNull(ordinal);
        // A text or blob of exactly one UTF-16 character returns that character; every other case
        // goes through Ganz and a checked cast, so integer 65 gives 'A'.
        if (w.Klasse is Speicherklasse.Text or Speicherklasse.Blob)
        {
            // Ein einzelnes Zeichen als Text.
            var text = Text(w);
            if (text.Length == 1)
            {
                return text[0];
            }
        }
        return checked((char)Ganz(w));
    }

    public override DateTime GetDateTime(int ordinal)
    {
        // Numeric values are taken as Julian day numbers via Zeit.AusJulianisch; text is parsed
        // with the invariant culture and adjusted to UTC.
        var w = NichtNull(ordinal);
        if (w.Klasse is Speicherklasse.Ganzzahl or Speicherklasse.Real)
        {
            return Zeit.AusJulianisch(Gleit(w));
        }
        return DateTime.Parse(Text(w), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
    }

    public DateTimeOffset GetDateTimeOffset(int ordinal)
    {
        // A numeric value gets offset zero; for text, AssumeUniversal treats a string without its
        // own offset as UTC.
        var w = NichtNull(ordinal);
        if (w.Klasse is Speicherklasse.Ganzzahl or Speicherklasse.Real)
        {
            return new DateTimeOffset(Zeit.AusJulianisch(Gleit(w)), TimeSpan.Zero);
        }
        return DateTimeOffset.Parse(Text(w), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
    }

    public TimeSpan GetTimeSpan(int ordinal)
    {
        var w = NichtNull(ordinal);
        // Zahlen gelten als Tage, Text wird als Zeitspanne gelesen.
        if (w.Klasse is Speicherklasse.Ganzzahl or Speicherklasse.Real)
        {
            // Example: REAL 1.5 gives 36 hours.
            return TimeSpan.FromDays(Gleit(w));
        }
        return TimeSpan.Parse(Text(w), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Goes through Text, so a blob is decoded as UTF-8 and then parsed as a GUID string, not read
    /// as 16 raw bytes.
    /// </summary>
    public override Guid GetGuid(int ordinal) =>
        new(Text(NichtNull(ordinal)));

    /// <summary>
    /// Text and blob return their bytes; numbers return the UTF-8 bytes of their text form, so
    /// integer 42 gives the two bytes of "42".
    /// </summary>
    public byte[] GetBlob(int ordinal) => Bytes(NichtNull(ordinal));

    /// <summary>Liest einen Teil des Werts ab <paramref name="dataOffset"/>; ohne Puffer die Gesamtlänge.</summary>
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
    {
        // Out-of-row values are read piece by piece from the cursor through LiesTeil without
        // loading the whole value; with no buffer only the total length is returned.
        var w = Roh(ordinal);
        if (w.IstAusgelagert)
        {
            if (buffer is null)
            {
                return w.AusgelagerteLaenge;
            }
            // Hinter dem Wertende gibt es keine Bytes mehr.
            return dataOffset >= w.AusgelagerteLaenge
                ? 0
                : _menge!.LiesTeil(ordinal, dataOffset, ((Span<byte>)buffer).Slice(bufferOffset, length));
        }
        // In-memory path: the whole value is materialised by GetBlob, so a NULL cell throws here.
        var bytes = GetBlob(ordinal);
        if (buffer is null)
        {
            return bytes.Length;
        }
        // Clamped between 0 and the remaining bytes. Example: 10 bytes, offset 8, length 5 copies
        // 2; an offset of 12 copies 0.
        var kopiert = (int)Math.Max(0, Math.Min(length, bytes.Length - dataOffset));
        if (kopiert > 0)
        {
            Array.Copy(bytes, dataOffset, buffer, bufferOffset, kopiert);
        }
        return kopiert;
    }

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
    {
        // The full string is built on every call, and lengths and offsets count UTF-16 chars, not
        // UTF-8 bytes.
        var text = GetString(ordinal);
        if (buffer is null)
        {
            return text.Length;
        }
        var kopiert = (int)Math.Max(0, Math.Min(length, text.Length - dataOffset));
        if (kopiert > 0)
        {
            text.CopyTo((int)dataOffset, buffer, bufferOffset, kopiert);
        }
        return kopiert;
    }

    // Werte im Speicher kommen als MemoryStream, ausgelagerte als Spaltenstrom.
    public override Stream GetStream(int ordinal)
    {
        // Values kept in the row are wrapped read-only; out-of-row values are served by
        // Spaltenstrom reading from the current result set for this ordinal.
        var w = Roh(ordinal);
        if (!w.IstAusgelagert)
        {
            return new MemoryStream(GetBlob(ordinal), writable: false);
        }
        return new Spaltenstrom(_menge!, ordinal, w.AusgelagerteLaenge);
    }

    /// <summary>
    /// Materialises the whole string first, so NULL throws as it does in GetString.
    /// </summary>
    public override TextReader GetTextReader(int ordinal) =>
        new StringReader(GetString(ordinal));

    // Wählt den typisierten Getter nach T.
    public override T GetFieldValue<T>(int ordinal)
    {
        // Exact type tests only: each branch boxes a value of T itself, so the cast back to T
        // always succeeds; NULL throws inside the typed getter.
        if (typeof(T) == typeof(long)) { return (T)(object)GetInt64(ordinal); }
        if (typeof(T) == typeof(int)) { return (T)(object)GetInt32(ordinal); }
        if (typeof(T) == typeof(double)) { return (T)(object)GetDouble(ordinal); }
        if (typeof(T) == typeof(string)) { return (T)(object)GetString(ordinal); }
        if (typeof(T) == typeof(byte[])) { return (T)(object)GetBlob(ordinal); }
        if (typeof(T) == typeof(bool)) { return (T)(object)GetBoolean(ordinal); }
        if (typeof(T) == typeof(short)) { return (T)(object)GetInt16(ordinal); }
        if (typeof(T) == typeof(byte)) { return (T)(object)GetByte(ordinal); }
        if (typeof(T) == typeof(float)) { return (T)(object)GetFloat(ordinal); }
        if (typeof(T) == typeof(decimal)) { return (T)(object)GetDecimal(ordinal); }
        if (typeof(T) == typeof(char)) { return (T)(object)GetChar(ordinal); }
        if (typeof(T) == typeof(DateTime)) { return (T)(object)GetDateTime(ordinal); }
        if (typeof(T) == typeof(DateTimeOffset)) { return (T)(object)GetDateTimeOffset(ordinal); }
        if (typeof(T) == typeof(DateOnly)) { return (T)(object)GetDateOnly(ordinal); }
        if (typeof(T) == typeof(TimeOnly)) { return (T)(object)GetTimeOnly(ordinal); }
        if (typeof(T) == typeof(TimeSpan)) { return (T)(object)GetTimeSpan(ordinal); }
        if (typeof(T) == typeof(Guid)) { return (T)(object)GetGuid(ordinal); }
        if (typeof(T) == typeof(Stream)) { return (T)(object)GetStream(ordinal); }
        if (typeof(T) == typeof(TextReader)) { return (T)(object)GetTextReader(ordinal); }
        // For object, NULL comes back as DBNull.Value, not as null.
        if (typeof(T) == typeof(object))
        {
            return (T)GetValue(ordinal);
        }
        // For Nullable<X>, NULL gives null, and any other value goes to Innen, which picks the
        // getter for X; a boxed X unboxes to X?.
        if (Nullable.GetUnderlyingType(typeof(T)) is { } innen)
        {
            return IsDBNull(ordinal) ? default! : (T)Innen(innen, ordinal);
        }
        // Alle übrigen Typen: der Wert wird nur umgecastet.
        return (T)GetValue(ordinal);
    }

    /// <summary>
    /// closeReader false leaves the reader open when enumeration ends.
    /// </summary>
    public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);

    /// <summary>Schema wie SQLiteDataReader: eine Zeile je Spalte.</summary>
    public override DataTable? GetSchemaTable()
    {
        // Throws when the reader is closed or has no result set; the schema table has one row per
        // result column.
        var menge = Menge();
        var t = new DataTable("SchemaTable");
        foreach (var (name, typ) in Schemakopf)
        {
            t.Columns.Add(name, typ);
        }
        for (var i = 0; i < menge.Namen.Length; i++)
        {
            var zeile = t.NewRow();
            zeile[SchemaTableColumn.ColumnName] = menge.Namen[i];
            zeile[SchemaTableColumn.ColumnOrdinal] = i;
            // Sizes are never known here; every row reports -1.
            zeile[SchemaTableColumn.ColumnSize] = -1;
            zeile[SchemaTableOptionalColumn.BaseServerName] = _verbindung.DataSource;
            zeile["DataTypeName"] = GetDataTypeName(i);
            if (menge.Herkunft(i) is {} h)
            {
                // Marks columns of the schema table itself: a definition with Wurzel 1 named
                // sqlite_schema or sqlite_temp_schema. These are reported under the sqlite_master
                // names, chosen by whether the schema is "temp".
                var systemeintrag = h.Definition is {} d && d.Wurzel == 1
                    && (Namen.Gleich(d.Name, "sqlite_schema") || Namen.Gleich(d.Name, "sqlite_temp_schema"));
                zeile[SchemaTableOptionalColumn.BaseCatalogName] = h.Schema;
                zeile[SchemaTableColumn.BaseColumnName] = h.Spalte;
                zeile[SchemaTableColumn.BaseTableName] = systemeintrag
                    ? (Namen.Gleich(h.Schema, "temp") ? "sqlite_temp_master" : "sqlite_master")
                    : h.Tabelle;
                // Spalten mit deklariertem Typ und Systemtabellen melden den Typ ihrer Affinität,
                // typlose Spalten den beobachteten Ablagetyp.
                zeile[SchemaTableColumn.DataType] = h.Typ.Length > 0 || systemeintrag
                    ? Affinitaetstyp(GetDataTypeName(i))
                    : Spaltentyp(h);
                // True when the result name differs, even only in case, from the origin column
                // name.
                zeile[SchemaTableColumn.IsAliased] = !string.Equals(menge.Namen[i], h.Spalte, StringComparison.Ordinal);
                zeile[SchemaTableColumn.IsExpression] = false;
                // Systemtabellen melden keine Eindeutigkeit.
                if (systemeintrag)
                {
                    zeile[SchemaTableColumn.IsUnique] = false;
                }
                else
                {
                    // Nachname maps the result name back to a table column; if that fails,
                    // IsUnique and IsAutoIncrement are false and AllowDBNull stays true.
                    var eindeutig = h.Definition is {} dd ? Nachname(dd, menge.Namen[i], h) : null;
                    zeile[SchemaTableColumn.IsUnique] = eindeutig is not null && IstEindeutig(eindeutig);
                    zeile[SchemaTableColumn.IsKey] = IstSchluessel(h);
                    // NULL is disallowed only when a real column (Cid at least 0) was resolved and
                    // its definition carries NichtNull; rowid and unresolved columns allow NULL.
                    zeile[SchemaTableColumn.AllowDBNull] = eindeutig is not null && eindeutig.Cid >= 0
                                                           && eindeutig.Definition is not null
                        ? !eindeutig.Definition.Spalten[eindeutig.Cid].NichtNull : true;
                    zeile[SchemaTableOptionalColumn.IsAutoIncrement] =
                        eindeutig is not null && IstAutoinkrement(eindeutig);
                }
            }
            else
            {
                // Expression columns have no origin: their type comes from the current or last
                // seen value, and the Base columns, IsKey and IsUnique are left DBNull.
                zeile[SchemaTableColumn.DataType] = GetFieldType(i);
                zeile[SchemaTableColumn.IsAliased] = true;
                zeile[SchemaTableColumn.IsExpression] = true;
            }
            t.Rows.Add(zeile);
        }
        return t;
    }

    public ReadOnlyCollection<DbColumn> GetColumnSchema()
    {
        // Each row becomes a Spaltenbeschreibung; cells left DBNull turn into null through the as
        // casts there.
        var t = GetSchemaTable()!;
        var liste = new List<DbColumn>(t.Rows.Count);
        foreach (DataRow z in t.Rows)
        {
            liste.Add(new Spaltenbeschreibung(z));
        }
        return new ReadOnlyCollection<DbColumn>(liste);
    }

    /// <summary>Deklarierter Typ der Spalte.</summary>
    internal string? DeklarierterTyp(int ordinal)
    {
        // Null when the column has no origin, for example an expression.
        Pruefe(ordinal);
        return Menge().Herkunft(ordinal)?.Typ;
    }

    /// <summary>Affinität der Spalte.</summary>
    internal Affinitaetsart? Affinitaet(int ordinal) { Pruefe(ordinal); return Menge().Affinitaet(ordinal); }

    /// <summary>
    /// The closed check comes first, so a closed reader reports "closed" even when it has no set.
    /// </summary>
    private Ergebnismenge Menge() => !_geschlossen
        ? _menge ?? throw new InvalidOperationException("Es gibt kein Ergebnis mit Spalten.")
        : throw Geschlossen();

    /// <summary>
    /// The uint cast makes negative ordinals huge, so -1 becomes 4294967295 and fails the same
    /// single comparison as a too-large index.
    /// </summary>
    private int Pruefe(int ordinal)
    {
        var anzahl = Menge().Namen.Length;
        return (uint)ordinal >= (uint)anzahl
            ? throw new ArgumentOutOfRangeException(nameof(ordinal), ordinal, $"Die Spalte {ordinal} gibt es nicht (0 bis {anzahl - 1}).")
            : ordinal;
    }

    /// <summary>
    /// Needs a Read that returned true on the current set; after Read returns false, every getter
    /// that goes through here throws.
    /// </summary>
    private Wert Roh(int ordinal)
    {
        var menge = Menge();
        Pruefe(ordinal);
        return _zeile && menge.Zeile is not null
            ? menge.Zeile[ordinal]
            : throw new InvalidOperationException("Es gibt keine aktuelle Zeile; zuerst Read aufrufen.");
    }

    /// <summary>
    /// An out-of-row value is fetched in full via Hole and written back into the row, so later
    /// reads of the same cell are served from memory.
    /// </summary>
    private Wert Wert(int ordinal)
    {
        var w = Roh(ordinal);
        if (w.IstAusgelagert)
        {
            w = _menge!.Hole(ordinal);
            _menge!.Zeile![ordinal] = w;   // wiederholte Lesung aus dem Speicher
        }
        return w;
    }

    // Vorblick ohne Prüfung auf eine aktuelle Zeile und ohne Nachladen ausgelagerter Werte.
    private Wert Vorschau(int ordinal) =>
        _menge?.Zeile is null ? Schema.Wert.Null : _menge.Zeile[ordinal];

    /// <summary>
    /// Shared by all typed getters; NULL throws with a hint to test with IsDBNull first.
    /// </summary>
    private Wert NichtNull(int ordinal)
    {
        var w = Wert(ordinal);
        return !w.IstNull ? w : throw new InvalidOperationException(
            $"Der Wert der Spalte {ordinal} ist NULL; vor dem Aufruf mit IsDBNull prüfen.");
    }

    /// <summary>
    /// The previous set is disposed before the next is pulled, and the flags are reset so SingleRow
    /// applies per set. With no further set, _typen is emptied and false is returned without
    /// counting.
    /// </summary>
    private bool NaechsteMenge()
    {
        _menge?.Dispose();
        _menge = null;
        _gelesen = false;
        _zeile = false;
        _menge = _lauf.NaechsteMenge();
        if (_menge is null)
        {
            _typen = [];
            return false;
        }
        _mengen++;
        _typen = new Speicherklasse?[_menge.Namen.Length];
        return true;
    }

    /// <summary>
    /// Covers the value types that GetFieldValue handles; anything else falls back to the raw
    /// GetValue object.
    /// </summary>
    private object Innen(Type innen, int ordinal)
    {
        if (innen == typeof(long)) { return GetInt64(ordinal); }
        if (innen == typeof(int)) { return GetInt32(ordinal); }
        if (innen == typeof(double)) { return GetDouble(ordinal); }
        if (innen == typeof(bool)) { return GetBoolean(ordinal); }
        if (innen == typeof(short)) { return GetInt16(ordinal); }
        if (innen == typeof(byte)) { return GetByte(ordinal); }
        if (innen == typeof(float)) { return GetFloat(ordinal); }
        if (innen == typeof(decimal)) { return GetDecimal(ordinal); }
        if (innen == typeof(char)) { return GetChar(ordinal); }
        if (innen == typeof(DateTime)) { return GetDateTime(ordinal); }
        if (innen == typeof(DateTimeOffset)) { return GetDateTimeOffset(ordinal); }
        if (innen == typeof(DateOnly)) { return GetDateOnly(ordinal); }
        if (innen == typeof(TimeOnly)) { return GetTimeOnly(ordinal); }
        if (innen == typeof(TimeSpan)) { return GetTimeSpan(ordinal); }
        if (innen == typeof(Guid)) { return GetGuid(ordinal); }
        return GetValue(ordinal);
    }

    /// <summary>
    /// Private, so it is reached only through GetFieldValue and Innen; numbers are taken as Julian
    /// days and only the date part is kept.
    /// </summary>
    private DateOnly GetDateOnly(int ordinal)
    {
        var w = NichtNull(ordinal);
        return w.Klasse is Speicherklasse.Ganzzahl or Speicherklasse.Real
            ? DateOnly.FromDateTime(Zeit.AusJulianisch(Gleit(w)))
            : DateOnly.Parse(Text(w), CultureInfo.InvariantCulture);
    }

    private TimeOnly GetTimeOnly(int ordinal)
    {
        // Always parses text; a numeric value is first turned into its text form by Text.
        var w = NichtNull(ordinal);
        return TimeOnly.Parse(Text(w), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any class other than integer or real, blob included, is parsed from its bytes as text.
    /// </summary>
    private static long Ganz(in Wert w) => w.Klasse switch
    {
        Speicherklasse.Ganzzahl => w.AlsGanzzahl,
        Speicherklasse.Real => Umwandlung.RealZuGanzzahl(w.AlsReal),
        _ => Umwandlung.GanzzahlAusText(w.Bytes),
    };

    /// <summary>
    /// Same dispatch as Ganz, but an integer widens to double.
    /// </summary>
    private static double Gleit(in Wert w) => w.Klasse switch
    {
        Speicherklasse.Ganzzahl => w.AlsGanzzahl,
        Speicherklasse.Real => w.AlsReal,
        _ => Umwandlung.RealAusText(w.Bytes),
    };

    /// <summary>
    /// Anything that is neither integer nor real is decoded as UTF-8, blobs included.
    /// </summary>
    private static string Text(in Wert w) => w.Klasse switch
    {
        Speicherklasse.Ganzzahl => w.AlsGanzzahl.ToString(CultureInfo.InvariantCulture),
        Speicherklasse.Real => Umwandlung.RealText(w.AlsReal),
        _ => Encoding.UTF8.GetString(w.Bytes),
    };

    /// <summary>
    /// Integers and reals become the UTF-8 bytes of their Text form.
    /// </summary>
    private static byte[] Bytes(in Wert w) => w.Klasse switch
    {
        Speicherklasse.Text => w.AlsUtf8,
        Speicherklasse.Blob => w.AlsBlob,
        _ => Encoding.UTF8.GetBytes(Text(w)),
    };

    /// <summary>
    /// Callers pass only non-NULL classes; Null would fall to byte[] through the default arm.
    /// </summary>
    [return: DynamicallyAccessedMembers(
        DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
    private static Type Clrtyp(Speicherklasse k) => k switch
    {
        Speicherklasse.Ganzzahl => typeof(long),
        Speicherklasse.Real => typeof(double),
        Speicherklasse.Text => typeof(string),
        _ => typeof(byte[]),
    };

    // Typ aus dem deklarierten Namen: INT → long; CHAR, CLOB, TEXT → string;
    // leer oder BLOB → byte[]; REAL, FLOA, DOUB → double; sonst string.
    [return: DynamicallyAccessedMembers(
        DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
    private static Type Typ(string name)
    {
        // The tests run in order and the first match wins. Example: "FLOATING POINT" contains
        // "INT" and gives long before the REAL/FLOA test is reached; an empty name gives byte[].
        var groß = name.ToUpperInvariant();
        if (groß.Contains("INT", StringComparison.Ordinal)) { return typeof(long); }
        if (groß.Contains("CHAR", StringComparison.Ordinal)
            || groß.Contains("CLOB", StringComparison.Ordinal)
            || groß.Contains("TEXT", StringComparison.Ordinal)) { return typeof(string); }
        if (groß.Length == 0 || groß.Contains("BLOB", StringComparison.Ordinal)) { return typeof(byte[]); }
        return groß.Contains("REAL", StringComparison.Ordinal)
               || groß.Contains("FLOA", StringComparison.Ordinal)
               || groß.Contains("DOUB", StringComparison.Ordinal)
            ? typeof(double) : typeof(string);
    }

    /// <summary>
    /// Used only for the schema table; unlike Typ it never yields byte[], only long, double or
    /// string.
    /// </summary>
    private static Type Affinitaetstyp(string deklariert)
    {
        // Integer gives long, Real gives double, and every other affinity gives string.
        return Schema.Affinitaet.Aus(deklariert) switch
        {
            Affinitaetsart.Integer => typeof(long),
            Affinitaetsart.Real => typeof(double),
            _ => typeof(string),
        };
    }

    /// <summary>
    /// Runs a separate SELECT through Ausfuehrer on the connection's session while this reader is
    /// still open.
    /// </summary>
    private Type Spaltentyp(Spaltenherkunft h)
    {
        // Eine Sonderspalte (rowid) ist immer ganzzahlig; die übrigen typlosen Spalten
        // bekommen den beobachteten Ablagetyp durch Anfragen `typeof(...)`.
        if (h.Cid < 0)
        {
            return typeof(long);
        }
        // Quotes an identifier by doubling inner quotes, so a"b becomes "a""b".
        string Name(string n) => "\"" + n.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        // DISTINCT with LIMIT 2 is enough to tell one storage class from several. Example: values
        // 1, 2 and 'x' give two rows and so string.
        var sql = $"SELECT DISTINCT typeof({Name(h.Spalte)}) FROM {Name(h.Schema)}.{Name(h.Tabelle)} "
                + $"WHERE {Name(h.Spalte)} IS NOT NULL LIMIT 2";
        var er = Ausfuehrer.Fuehre(_verbindung.Sitzung.Verbund, sql, null, null)[0];
        if (er.Zeilen.Count != 1)
        {
            return typeof(string);   // leere oder gemischt abgelegte Spalte: Annäherung `TEXT`
        }
        return er.Zeilen[0][0].AlsText switch
        {
            "integer" => typeof(long),
            "real" => typeof(double),
            "blob" => typeof(byte[]),
            _ => typeof(string),
        };
    }

    /// <summary>
    /// Resolves the result name to a table column: an exact match with the origin column, then a
    /// Namen.Gleich match in the definition, then rowid, oid or _rowid_ on a table with a rowid,
    /// using Cid = RowidAlias; otherwise null.
    /// </summary>
    private static Spaltenherkunft? Nachname(Tabellendefinition t, string name, Spaltenherkunft h)
    {
        if (string.Equals(name, h.Spalte, StringComparison.Ordinal))
        {
            return h;   // exakt gleicher Name
        }
        for (var i = 0; i < t.Spalten.Count; i++)
        {
            if (Namen.Gleich(t.Spalten[i].Name, name))
            {
                return h with { Cid = i, Spalte = t.Spalten[i].Name };
            }
        }
        return t.OhneRowid || !(Namen.Gleich(name, "rowid") || Namen.Gleich(name, "oid")
            || Namen.Gleich(name, "_rowid_")) ? null : h with { Cid = t.RowidAlias };
    }

    /// <summary>
    /// The rowid (Cid below 0) always counts as a key, and so does any column with a primary-key
    /// position.
    /// </summary>
    private static bool IstSchluessel(Spaltenherkunft h)
    {
        if (h.Definition is not {} t)
        {
            return false;
        }
        return h.Cid < 0 || t.Spalten[h.Cid].PkStelle > 0;
    }

    /// <summary>
    /// True only for a unique index without a WHERE condition whose key entries number exactly one
    /// and are this column. Example: UNIQUE(a, b) has two key entries and does not make a unique.
    /// </summary>
    private static bool IstEindeutig(Spaltenherkunft h)
    {
        if (h.Definition is not {} t || h.Cid < 0)
        {
            return false;
        }
        foreach (var ix in t.Indizes)
        {
            if (!ix.Eindeutig || ix.Bedingung is not null)
            {
                continue;   // ein Teilindex sichert keine Eindeutigkeit der ganzen Tabelle
            }
            var keys = ix.Spalten;
            var hab = 0;
            var enthaelt = false;
            foreach (var ixs in keys)
            {
                if (ixs.Schluessel)
                {
                    hab++;
                    enthaelt |= ixs.Cid == h.Cid;
                }
            }
            if (hab == 1 && enthaelt)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The column must be the rowid alias, and the table's SQL text must contain AUTOINCREMENT
    /// anywhere, with case ignored.
    /// </summary>
    private static bool IstAutoinkrement(Spaltenherkunft h) =>
        h.Definition is {} t && h.Cid >= 0 && h.Cid == t.RowidAlias
        && t.Sql?.Contains("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) == true;

    private static InvalidOperationException Geschlossen() => new("Der Leser ist geschlossen.");

    /// <summary>
    /// ColumnName, ColumnOrdinal and ColumnSize are cast directly because GetSchemaTable fills them
    /// for every row; the other cells may be DBNull and are read with as.
    /// </summary>
    private sealed class Spaltenbeschreibung : DbColumn
    {
        internal Spaltenbeschreibung(DataRow z)
        {
            ColumnName = (string)z[SchemaTableColumn.ColumnName];
            ColumnOrdinal = (int)z[SchemaTableColumn.ColumnOrdinal];
            ColumnSize = (int)z[SchemaTableColumn.ColumnSize];
            IsUnique = z[SchemaTableColumn.IsUnique] as bool?;
            IsKey = z[SchemaTableColumn.IsKey] as bool?;
            BaseServerName = z[SchemaTableOptionalColumn.BaseServerName] as string;
            BaseCatalogName = z[SchemaTableOptionalColumn.BaseCatalogName] as string;
            BaseColumnName = z[SchemaTableColumn.BaseColumnName] as string;
            BaseTableName = z[SchemaTableColumn.BaseTableName] as string;
            DataType = z[SchemaTableColumn.DataType] as Type;
            DataTypeName = z["DataTypeName"] as string;
            AllowDBNull = z[SchemaTableColumn.AllowDBNull] as bool?;
            IsAliased = z[SchemaTableColumn.IsAliased] as bool?;
            IsExpression = z[SchemaTableColumn.IsExpression] as bool?;
            IsAutoIncrement = z[SchemaTableOptionalColumn.IsAutoIncrement] as bool?;
        }
    }
}
