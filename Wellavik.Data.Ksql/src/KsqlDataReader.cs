using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using Wellavik.Data.Ksql.Profil;
using Wellavik.Data.Tds;

namespace Wellavik.Data.Ksql;

/// <summary>
/// Leser über reguläre KSQL-Ergebnismengen.
/// </summary>
/// <remarks>
/// Der Leser bleibt an <see cref="TdsDataReader"/> gebunden. Wo für die
/// Ergebnismenge ein Spaltenprofil vorliegt, bestimmt es Typname, Feldtyp
/// und Wertform einer Spalte. Fehlt das Profil, wird an
/// <see cref="TdsDataReader"/> durchgereicht.
/// </remarks>
public sealed class KsqlDataReader : DbDataReader, IDbColumnSchemaGenerator
{
    /// <summary>
    /// Set once and never replaced. Every member that no column profile serves passes straight
    /// through to it.
    /// </summary>
    private readonly TdsDataReader _tds;
    /// <summary>
    /// Profiles of the current result set, indexed by ordinal. The array or any entry can be null,
    /// and that column then passes through. The array is valid only while _profileGelesen is true.
    /// </summary>
    private Spaltenprofil[] _profile;
    private bool _profileGelesen;

    internal KsqlDataReader(TdsDataReader tds) => _tds = tds;

    public override int FieldCount => _tds.FieldCount;
    public override int VisibleFieldCount => _tds.VisibleFieldCount;
    public override bool HasRows => _tds.HasRows;
    public override bool IsClosed => _tds.IsClosed;
    public override int RecordsAffected => _tds.RecordsAffected;
    /// <summary>
    /// Always 0. This reader never reports nesting, whatever the wrapped reader says.
    /// </summary>
    public override int Depth => 0;

    /// <inheritdoc />
    public override object this[int ordinal] => GetValue(ordinal);

    /// <inheritdoc />
    public override object this[string name] => GetValue(GetOrdinal(name));

    /// <inheritdoc />
    public override string GetName(int ordinal) => _tds.GetName(ordinal);

    /// <inheritdoc />
    public override int GetOrdinal(string name) => _tds.GetOrdinal(name);

    /// <inheritdoc />
    /// <remarks>
    /// Wo ein Spaltenprofil vorliegt, steht hier dessen Typname.
    /// </remarks>
    public override string GetDataTypeName(int ordinal) => Profil(ordinal)?.Typname ?? _tds.GetDataTypeName(ordinal);

    /// <inheritdoc />
    [return: DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
    public override Type GetFieldType(int ordinal) => Profil(ordinal)?.ClrTyp ?? _tds.GetFieldType(ordinal);

    /// <inheritdoc />
    public override bool IsDBNull(int ordinal) => _tds.IsDBNull(ordinal);

    /// <inheritdoc />
    public override Task<bool> IsDBNullAsync(int ordinal, CancellationToken cancellationToken) => _tds.IsDBNullAsync(ordinal, cancellationToken);

    /// <summary>
    /// Liest einen Wert in der Form, die das Spaltenprofil angibt. Ohne Profil
    /// reicht <see cref="TdsDataReader"/> den Wert durch.
    /// </summary>
    public override object GetValue(int ordinal)
    {
        var profil = Profil(ordinal);
        // A null in a profiled column comes back as DBNull.Value without calling the profile, so
        // Wert only sees non-null fields.
        if (profil == null || _tds.IsDBNull(ordinal))
        {
            return profil == null ? _tds.GetValue(ordinal) : DBNull.Value;
        }
        // Lies turns a FormatException from the profile into a KsqlException with SQLSTATE 22018.
        return Lies<object>(() => profil.Wert(_tds, ordinal));
    }

    /// <inheritdoc />
    public override int GetValues(object[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Fills at most FieldCount slots. With 5 columns, a 3-slot array gets 3 values and 3 is
        // returned; a 10-slot array keeps slots 5 to 9 untouched.
        var anzahl = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < anzahl; i++)
        {
            values[i] = GetValue(i);
        }
        return anzahl;
    }

    /// <inheritdoc />
    public override bool GetBoolean(int ordinal) => _tds.GetBoolean(ordinal);

    /// <inheritdoc />
    public override byte GetByte(int ordinal) => _tds.GetByte(ordinal);

    /// <inheritdoc />
    public override short GetInt16(int ordinal) => _tds.GetInt16(ordinal);

    /// <inheritdoc />
    public override int GetInt32(int ordinal) => _tds.GetInt32(ordinal);

    /// <inheritdoc />
    public override long GetInt64(int ordinal) => _tds.GetInt64(ordinal);

    /// <inheritdoc />
    public override float GetFloat(int ordinal) => _tds.GetFloat(ordinal);

    /// <inheritdoc />
    /// <remarks>
    /// Eine Decfloat-Spalte wird über ihren Text als <see cref="KsqlDecfloat"/> gelesen.
    /// </remarks>
    public override double GetDouble(int ordinal)
    {
        // Going through the decfloat text keeps Inf and NaN, so "-Inf" becomes
        // double.NegativeInfinity.
        return Profil(ordinal)?.Typ?.Art == Wertart.Dezimalgleitkomma
            ? Dezimalgleitkomma(ordinal).ToDouble()
            : _tds.GetDouble(ordinal);
    }

    /// <summary>
    /// Liefert eine Zahl als <see cref="decimal"/>. Für eine Decfloat-Spalte wird
    /// der Rohtext gelesen; passt er nicht, geht es über <see cref="KsqlDecfloat"/>.
    /// </summary>
    public override decimal GetDecimal(int ordinal)
    {
        if (Profil(ordinal)?.Typ?.Art != Wertart.Dezimalgleitkomma)
        {
            return _tds.GetDecimal(ordinal);
        }
        // Plain decimal text takes the short path. Only text that decimal.TryParse rejects is
        // checked as DECFLOAT, so a malformed value raises KsqlException with SQLSTATE 22018.
        return decimal.TryParse(_tds.Roh(ordinal), NumberStyles.Float, CultureInfo.InvariantCulture, out var wert)
            ? wert
            : Dezimalgleitkomma(ordinal).ToDecimal();
    }

    /// <inheritdoc />
    public override DateTime GetDateTime(int ordinal) => _tds.GetDateTime(ordinal);

    /// <inheritdoc />
    public override Guid GetGuid(int ordinal) => _tds.GetGuid(ordinal);

    /// <inheritdoc />
    public override string GetString(int ordinal)
    {
        var profil = Profil(ordinal);
        return profil == null ? _tds.GetString(ordinal) : profil.Text(_tds, ordinal);
    }

    /// <inheritdoc />
    public override char GetChar(int ordinal) => _tds.GetChar(ordinal);

    /// <inheritdoc />
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
        => _tds.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);

    /// <inheritdoc />
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
        => _tds.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);

    /// <summary>
    /// Liest ein als <c>ARRAY</c> typisiertes Feld als <see cref="KsqlArray"/>.
    /// </summary>
    public KsqlArray GetKsqlArray(int ordinal) => GetFieldValue<KsqlArray>(ordinal);

    /// <summary>Wie <see cref="GetKsqlArray"/>, für ein <c>MULTISET</c>-Feld.</summary>
    public KsqlMultiset GetKsqlMultiset(int ordinal) => GetFieldValue<KsqlMultiset>(ordinal);

    /// <summary>Wie <see cref="GetKsqlArray"/>, für ein <c>ROW</c>-Feld.</summary>
    public KsqlRow GetKsqlRow(int ordinal) => GetFieldValue<KsqlRow>(ordinal);

    /// <summary>
    /// Wie <see cref="GetKsqlArray"/>, für ein <c>INTERVAL</c>-Feld.
    /// <see cref="GetFieldValue{T}">GetFieldValue&lt;TimeSpan&gt;</see> liefert
    /// den Wert als <see cref="TimeSpan"/>.
    /// </summary>
    public KsqlInterval GetKsqlInterval(int ordinal) => GetFieldValue<KsqlInterval>(ordinal);

    /// <summary>
    /// Liest ein Feld als <see cref="KsqlDecfloat"/>; eine Decfloat-Spalte wird
    /// aus ihrem Text gelesen.
    /// </summary>
    public KsqlDecfloat GetKsqlDecfloat(int ordinal)
    {
        // Decfloat columns are parsed from their profile text. Other columns, profiled or not, go
        // through GetFieldValue.
        return Profil(ordinal)?.Typ?.Art == Wertart.Dezimalgleitkomma
            ? Dezimalgleitkomma(ordinal)
            : GetFieldValue<KsqlDecfloat>(ordinal);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Mit Spaltenprofil folgen Text, <see cref="decimal"/> und <see cref="double"/>
    /// den typbezogenen Zugriffen; alle übrigen Typen kommen aus <see cref="GetValue"/>.
    /// </remarks>
    public override T GetFieldValue<T>(int ordinal)
    {
        var profil = Profil(ordinal);
        if (profil == null)
        {
            return _tds.GetFieldValue<T>(ordinal);
        }
        // String, decimal and double are handled before the null check, so their null behaviour is
        // that of GetString, GetDecimal and GetDouble, not the rule below.
        if (typeof(T) == typeof(string))
        {
            return (T)(object)GetString(ordinal);
        }
        if (typeof(T) == typeof(decimal))
        {
            return (T)(object)GetDecimal(ordinal);
        }
        if (typeof(T) == typeof(double))
        {
            return (T)(object)GetDouble(ordinal);
        }
        if (_tds.IsDBNull(ordinal))
        {
            // Value types and object throw on null; other reference types and Nullable<T> get
            // null. For example, int? yields null while int throws.
            if (default(T) is not null || typeof(T) == typeof(object))
            {
                throw new System.Data.SqlTypes.SqlNullValueException();
            }
            return default!;
        }
        var roh = GetValue(ordinal);
        // An INTERVAL is handed out as TimeSpan through KsqlInterval's explicit conversion. No
        // other conversion is tried, so any other mismatch throws InvalidCastException below.
        if (typeof(T) == typeof(TimeSpan) && roh is KsqlInterval intervall)
        {
            return (T)(object)(TimeSpan)intervall;
        }
        return roh is T wert
            ? wert
            : throw new InvalidCastException(
                $"Die Spalte „{GetName(ordinal)}“ ist {profil.Typname} und lässt sich nicht "
                + $"als {typeof(T).Name} lesen.");
    }

    /// <inheritdoc />
    public override IEnumerator GetEnumerator() => new DbEnumerator(this);

    /// <inheritdoc />
    /// <remarks>
    /// Typname und Feldtyp einer Zeile kommen, wo vorhanden, aus dem Spaltenprofil;
    /// der Rest der Tafel bleibt, wie die Verbindung ihn füllt.
    /// </remarks>
    public override DataTable? GetSchemaTable()
    {
        var schema = _tds.GetSchemaTable();
        // The profile is read only when the driver returns a table, so schema is non-null past the
        // next check.
        var profile = schema == null ? null : Profile();
        if (profile == null)
        {
            return schema;
        }
        // The counts may differ. Rows beyond the profile, and rows with a null profile entry, keep
        // the driver's values.
        var anzahl = Math.Min(profile.Length, schema.Rows.Count);
        for (var i = 0; i < anzahl; i++)
        {
            if (profile[i] is { } spalte)
            {
                schema.Rows[i]["DataTypeName"] = spalte.Typname;
                schema.Rows[i]["DataType"] = spalte.ClrTyp;
            }
        }
        return schema;
    }

    /// <inheritdoc />
    public ReadOnlyCollection<DbColumn> GetColumnSchema()
    {
        ReadOnlyCollection<DbColumn> schema = _tds.GetColumnSchema();
        var profile = Profile();
        if (profile == null)
        {
            return schema;
        }
        // Builds a new collection instead of changing the driver's. Columns without a profile
        // entry keep the driver's DbColumn object.
        var spalten = new DbColumn[schema.Count];
        for (var i = 0; i < spalten.Length; i++)
        {
            spalten[i] = i < profile.Length && profile[i] is { } spalte
                ? new Normspalte(schema[i], spalte)
                : schema[i];
        }
        return new ReadOnlyCollection<DbColumn>(spalten);
    }

    /// <inheritdoc />
    public override bool Read()
    {
        // The filter runs before unwinding. When Wandle returns null, the exception is not caught
        // and passes on unchanged with its own stack.
        try
        {
            return _tds.Read();
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } wandel)
        {
            throw wandel;
        }
    }

    /// <inheritdoc />
    public override Task<bool> ReadAsync(CancellationToken cancellationToken)
    {
        Task<bool> lauf;
        try
        {
            // A throw from the call itself is converted here; a fault inside the returned task is
            // converted by Gewandelt.
            lauf = _tds.ReadAsync(cancellationToken);
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } wandel)
        {
            throw wandel;
        }
        // A task that already succeeded is returned as is, which saves the async state machine.
        return lauf.IsCompletedSuccessfully ? lauf : Gewandelt(lauf);
    }

    /// <inheritdoc />
    public override bool NextResult()
    {
        // Das Profil gehört zur alten Ergebnismenge.
        _profileGelesen = false;
        // The reset comes before the move, so even a failing NextResult drops the old profile.
        try
        {
            return _tds.NextResult();
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } wandel)
        {
            throw wandel;
        }
    }

    /// <inheritdoc />
    public override Task<bool> NextResultAsync(CancellationToken cancellationToken)
    {
        _profileGelesen = false;
        return Gewandelt(_tds.NextResultAsync(cancellationToken));
    }

    /// <inheritdoc />
    public override void Close()
    {
        try
        {
            _tds.Close();
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } wandel)
        {
            throw wandel;
        }
    }

    /// <inheritdoc />
    public override async Task CloseAsync()
    {
        try
        {
            await _tds.CloseAsync().ConfigureAwait(false);
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } wandel)
        {
            throw wandel;
        }
    }

    /// <inheritdoc />
    public override async ValueTask DisposeAsync()
    {
        await CloseAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Close runs only on the disposing path, never from a finalizer.
        if (disposing)
        {
            Close();
        }
        base.Dispose(disposing);
    }

    private Spaltenprofil? Profil(int ordinal)
    {
        var profil = Profile();
        // The uint cast folds negative and too-large ordinals into one check; -1 becomes
        // 4294967295. Such ordinals get null and pass through, so _tds reports the bad ordinal.
        return profil == null || (uint)ordinal >= (uint)profil.Length ? null : profil[ordinal];
    }

    /// <summary>
    /// Holt das Spaltenprofil der aktuellen Ergebnismenge einmal; ist der Leser
    /// geschlossen, gibt es keins.
    /// </summary>
    private Spaltenprofil[]? Profile()
    {
        if (!_profileGelesen)
        {
            // Once read, the result stays until NextResult resets the flag, even when it is null.
            // A profile first requested after Close stays null for that result set, and one read
            // earlier outlives Close.
            _profile = _tds.IsClosed ? null : Spaltenprofil.Lies(_tds);
            _profileGelesen = true;
        }
        return _profile;
    }

    private KsqlDecfloat Dezimalgleitkomma(int ordinal)
        => Lies(() => KsqlDecfloat.Parse(GetString(ordinal)));

    private static T Lies<T>(Func<T> lesen)
    {
        try
        {
            // Only FormatException is converted; every other exception leaves unchanged.
            return lesen();
        }
        catch (FormatException fehler)
        {
            throw new KsqlException(
                "Der Server schickte einen Wert, der nicht die Form seines Typs hat: "
                + fehler.Message, fehler, vomServer: true);
        }
    }

    /// <summary>
    /// Wartet auf den Vorgang und wandelt einen TDS-Fehler in eine
    /// KSQL-Ausnahme; ein Abbruch bleibt unverändert.
    /// </summary>
    private static async Task<bool> Gewandelt(Task<bool> lauf)
    {
        try
        {
            return await lauf.ConfigureAwait(false);
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } wandel)
        {
            throw wandel;
        }
    }

    /// <summary>
    /// Die Spaltenbeschreibung des Treibers, deren Feldtyp und Typname aus dem
    /// Spaltenprofil kommen.
    /// </summary>
    private sealed class Normspalte : DbColumn
    {
        public Normspalte(DbColumn s, Spaltenprofil profil)
        {
            // Copies every settable DbColumn property. A property left out here would read as its
            // default.
            AllowDBNull = s.AllowDBNull;
            BaseCatalogName = s.BaseCatalogName;
            BaseColumnName = s.BaseColumnName;
            BaseSchemaName = s.BaseSchemaName;
            BaseServerName = s.BaseServerName;
            BaseTableName = s.BaseTableName;
            ColumnName = s.ColumnName;
            ColumnOrdinal = s.ColumnOrdinal;
            ColumnSize = s.ColumnSize;
            IsAliased = s.IsAliased;
            IsAutoIncrement = s.IsAutoIncrement;
            IsExpression = s.IsExpression;
            IsHidden = s.IsHidden;
            IsIdentity = s.IsIdentity;
            IsKey = s.IsKey;
            IsLong = s.IsLong;
            IsReadOnly = s.IsReadOnly;
            IsUnique = s.IsUnique;
            NumericPrecision = s.NumericPrecision;
            NumericScale = s.NumericScale;
            UdtAssemblyQualifiedName = s.UdtAssemblyQualifiedName;
            DataType = profil.ClrTyp;
            DataTypeName = profil.Typname;
        }
    }
}
