// Steht für den Leser des TDS-Treibers Wellavik.Data.Tds: eine Hülle um SqlDataReader mit den
// Zugriffen Roh und Spalte, die Wellavik.Data.Ksql braucht.
using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>Ein Leser über die Ergebnismengen eines TDS-Befehls.</summary>
public sealed class TdsDataReader : DbDataReader, IDbColumnSchemaGenerator
{
    private readonly SqlDataReader _innen;
    private readonly Mitschnitt? _mitschnitt;
    private readonly int _start;
    private int _menge;

    /// <param name="start">die Nummer der ersten Spaltenbeschreibung dieses Befehls im Mitschnitt.</param>
    internal TdsDataReader(SqlDataReader innen, Mitschnitt? mitschnitt = null, int start = 0)
    {
        _innen = innen;
        _mitschnitt = mitschnitt;
        _start = start;
    }

    public override int Depth => _innen.Depth;
    public override int FieldCount => _innen.FieldCount;
    public override int VisibleFieldCount => _innen.VisibleFieldCount;
    public override bool HasRows => _innen.HasRows;
    public override bool IsClosed => _innen.IsClosed;
    public override int RecordsAffected => _innen.RecordsAffected;
    public override object this[int ordinal] => _innen[ordinal];
    public override object this[string name] => _innen[name];

    public override bool GetBoolean(int ordinal) => _innen.GetBoolean(ordinal);
    public override byte GetByte(int ordinal) => _innen.GetByte(ordinal);
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => _innen.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
    public override char GetChar(int ordinal) => _innen.GetChar(ordinal);
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => _innen.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
    public override string GetDataTypeName(int ordinal) => _innen.GetDataTypeName(ordinal);
    public override DateTime GetDateTime(int ordinal) => _innen.GetDateTime(ordinal);
    public override decimal GetDecimal(int ordinal) => _innen.GetDecimal(ordinal);
    public override double GetDouble(int ordinal) => _innen.GetDouble(ordinal);
    public override IEnumerator GetEnumerator() => new DbEnumerator(this);
    public override Type GetFieldType(int ordinal) => _innen.GetFieldType(ordinal);
    public override float GetFloat(int ordinal) => _innen.GetFloat(ordinal);
    public override Guid GetGuid(int ordinal) => _innen.GetGuid(ordinal);
    public override short GetInt16(int ordinal) => _innen.GetInt16(ordinal);
    public override int GetInt32(int ordinal) => _innen.GetInt32(ordinal);
    public override long GetInt64(int ordinal) => _innen.GetInt64(ordinal);
    public override string GetName(int ordinal) => _innen.GetName(ordinal);
    public override int GetOrdinal(string name) => _innen.GetOrdinal(name);
    public override string GetString(int ordinal) => _innen.GetString(ordinal);
    public override object GetValue(int ordinal) => _innen.GetValue(ordinal);
    public override int GetValues(object[] values) => _innen.GetValues(values);
    public override T GetFieldValue<T>(int ordinal) => _innen.GetFieldValue<T>(ordinal);
    public override bool IsDBNull(int ordinal) => _innen.IsDBNull(ordinal);
    public override Task<bool> IsDBNullAsync(int ordinal, CancellationToken cancellationToken) => _innen.IsDBNullAsync(ordinal, cancellationToken);
    public override DataTable? GetSchemaTable() => _innen.GetSchemaTable();
    public ReadOnlyCollection<DbColumn> GetColumnSchema() => _innen.GetColumnSchema();

    public override bool Read()
    {
        try { return _innen.Read(); }
        catch (SqlException fehler) { throw new TdsException(fehler); }
    }

    public override async Task<bool> ReadAsync(CancellationToken cancellationToken)
    {
        try { return await _innen.ReadAsync(cancellationToken).ConfigureAwait(false); }
        catch (SqlException fehler) { throw new TdsException(fehler); }
    }

    public override bool NextResult()
    {
        try { return Weiter(_innen.NextResult()); }
        catch (SqlException fehler) { throw new TdsException(fehler); }
    }

    public override async Task<bool> NextResultAsync(CancellationToken cancellationToken)
    {
        try { return Weiter(await _innen.NextResultAsync(cancellationToken).ConfigureAwait(false)); }
        catch (SqlException fehler) { throw new TdsException(fehler); }
    }

    private bool Weiter(bool weiter)
    {
        if (weiter) _menge++;
        return weiter;
    }

    public override void Close() => _innen.Close();

    public override Task CloseAsync() => _innen.CloseAsync();

    /// <summary>Der Wert der Spalte als rohe Bytes: ein UDT und Binäres wie geliefert, alles andere als UTF-8 seines Textes.</summary>
    public byte[] Roh(int ordinal) => Spalte(ordinal)?.Art == TdsArt.Udt ? _innen.GetSqlBytes(ordinal).Value : _innen.GetValue(ordinal) switch
    {
        byte[] bytes => bytes,
        var wert => Encoding.UTF8.GetBytes(Convert.ToString(wert, CultureInfo.InvariantCulture) ?? string.Empty),
    };

    /// <summary>Die Beschreibung der Spalte: wie der Vermittler sie mitlas, sonst soweit SqlClient sie nennt (ohne TDS-Benutzertyp).</summary>
    public TdsSpalte? Spalte(int ordinal)
    {
        if ((uint)ordinal >= (uint)_innen.FieldCount) return null;
        if (_mitschnitt?.Menge(_start + _menge) is { } menge && menge.Length == _innen.FieldCount) return menge[ordinal];
        var spalte = _innen.GetColumnSchema()[ordinal];
        var art = spalte.UdtAssemblyQualifiedName is not null ? TdsArt.Udt
            : _innen.GetDataTypeName(ordinal).ToLowerInvariant() switch
            {
                "nvarchar" => TdsArt.NVarChar,
                "bit" => TdsArt.Bit,
                _ => TdsArt.Sonstige,
            };
        return new TdsSpalte { Art = art, UdtName = art == TdsArt.Udt ? spalte.DataTypeName : null };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _innen.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await _innen.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
