// Steht für Befehl und Leser des PostgreSQL-Treibers Wellavik.Data.PostgreSql: dünne Hüllen um Npgsql,
// die Feldwerte (Arrays) in PostgreSQLs eigener Textform ({1,2,3}) übergeben, wie der Server sie schickt.
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Npgsql;

namespace Wellavik.Data.PostgreSql;

/// <summary>Ein PostgreSQL-Befehl.</summary>
public sealed class PgCommand(NpgsqlCommand innen) : DbCommand
{
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string CommandText { get => innen.CommandText; set => innen.CommandText = value; }
    public override int CommandTimeout { get => innen.CommandTimeout; set => innen.CommandTimeout = value; }
    public override CommandType CommandType { get => innen.CommandType; set => innen.CommandType = value; }
    public override bool DesignTimeVisible { get => innen.DesignTimeVisible; set => innen.DesignTimeVisible = value; }
    public override UpdateRowSource UpdatedRowSource { get => innen.UpdatedRowSource; set => innen.UpdatedRowSource = value; }
    protected override DbConnection? DbConnection { get => innen.Connection; set => innen.Connection = (NpgsqlConnection?)value; }
    protected override DbParameterCollection DbParameterCollection => innen.Parameters;
    protected override DbTransaction? DbTransaction { get => innen.Transaction; set => innen.Transaction = (NpgsqlTransaction?)value; }
    public override void Cancel() => innen.Cancel();
    public override int ExecuteNonQuery() => innen.ExecuteNonQuery();
    public override object? ExecuteScalar() => PgDataReader.Text(innen.ExecuteScalar());
    public override void Prepare() => innen.Prepare();
    protected override DbParameter CreateDbParameter() => innen.CreateParameter();
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new PgDataReader(innen.ExecuteReader(behavior));
    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        => new PgDataReader(await innen.ExecuteReaderAsync(behavior, cancellationToken).ConfigureAwait(false));
    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) => innen.ExecuteNonQueryAsync(cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing) innen.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Ein Leser über eine PostgreSQL-Antwort; Array-Werte kommen als PostgreSQL-Text.</summary>
public sealed class PgDataReader(NpgsqlDataReader innen) : DbDataReader
{
    public override int Depth => innen.Depth;
    public override int FieldCount => innen.FieldCount;
    public override bool HasRows => innen.HasRows;
    public override bool IsClosed => innen.IsClosed;
    public override int RecordsAffected => innen.RecordsAffected;
    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));
    public override bool GetBoolean(int ordinal) => innen.GetBoolean(ordinal);
    public override byte GetByte(int ordinal) => innen.GetByte(ordinal);
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => innen.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
    public override char GetChar(int ordinal) => innen.GetChar(ordinal);
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => innen.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
    public override string GetDataTypeName(int ordinal) => innen.GetDataTypeName(ordinal);
    public override DateTime GetDateTime(int ordinal) => innen.GetDateTime(ordinal);
    public override decimal GetDecimal(int ordinal) => innen.GetDecimal(ordinal);
    public override double GetDouble(int ordinal) => innen.GetDouble(ordinal);
    public override Type GetFieldType(int ordinal) => innen.GetFieldType(ordinal).IsArray ? typeof(string) : innen.GetFieldType(ordinal);
    public override float GetFloat(int ordinal) => innen.GetFloat(ordinal);
    public override Guid GetGuid(int ordinal) => innen.GetGuid(ordinal);
    public override short GetInt16(int ordinal) => innen.GetInt16(ordinal);
    public override int GetInt32(int ordinal) => innen.GetInt32(ordinal);
    public override long GetInt64(int ordinal) => innen.GetInt64(ordinal);
    public override string GetName(int ordinal) => innen.GetName(ordinal);
    public override int GetOrdinal(string name) => innen.GetOrdinal(name);
    public override string GetString(int ordinal) => innen.GetValue(ordinal) is Array ? (string)GetValue(ordinal) : innen.GetString(ordinal);
    public override object GetValue(int ordinal) => Text(innen.GetValue(ordinal))!;
    public override int GetValues(object[] values)
    {
        int anzahl = Math.Min(values.Length, FieldCount);
        for (int i = 0; i < anzahl; i++) values[i] = GetValue(i);
        return anzahl;
    }
    public override bool IsDBNull(int ordinal) => innen.IsDBNull(ordinal);
    public override Task<bool> IsDBNullAsync(int ordinal, CancellationToken cancellationToken) => innen.IsDBNullAsync(ordinal, cancellationToken);
    public override bool NextResult() => innen.NextResult();
    public override Task<bool> NextResultAsync(CancellationToken cancellationToken) => innen.NextResultAsync(cancellationToken);
    public override bool Read() => innen.Read();
    public override Task<bool> ReadAsync(CancellationToken cancellationToken) => innen.ReadAsync(cancellationToken);
    public override IEnumerator GetEnumerator() => new DbEnumerator(this);
    public override Task CloseAsync() => innen.CloseAsync();
    public override void Close() => innen.Close();

    protected override void Dispose(bool disposing)
    {
        if (disposing) innen.Dispose();
        base.Dispose(disposing);
    }

    public override ValueTask DisposeAsync() => innen.DisposeAsync();

    /// <summary>Ein Array als PostgreSQL-Text, jeder andere Wert unverändert.</summary>
    internal static object? Text(object? wert) => wert is Array feld and not byte[] ? Feld(feld) : wert;

    /// <summary>
    /// Die Textform eines Arrays: Elemente mit Kommas in geschweiften Klammern, je Dimension eine Ebene;
    /// NULL für null, Anführungen um leere Texte und solche mit Leerraum, Komma, Klammern, Anführung oder Backslash.
    /// </summary>
    private static string Feld(Array feld)
    {
        var bau = new StringBuilder();
        var index = new int[feld.Rank];
        void Ebene(int dimension)
        {
            bau.Append('{');
            for (int i = 0; i < feld.GetLength(dimension); i++)
            {
                if (i > 0) bau.Append(',');
                index[dimension] = i;
                if (dimension + 1 < feld.Rank) Ebene(dimension + 1);
                else Element(feld.GetValue(index));
            }
            bau.Append('}');
        }
        void Element(object? wert)
        {
            if (wert is null or DBNull) { bau.Append("NULL"); return; }
            if (wert is Array inneres and not byte[]) { bau.Append(Feld(inneres)); return; }
            string text = wert switch
            {
                bool b => b ? "t" : "f",
                DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture).TrimEnd('.'),
                byte[] b => "\\x" + Convert.ToHexString(b).ToLowerInvariant(),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => wert.ToString() ?? string.Empty,
            };
            bool anfuehren = text.Length == 0 || text.Equals("NULL", StringComparison.OrdinalIgnoreCase)
                || text.Any(c => c is '"' or '\\' or ',' or '{' or '}' || char.IsWhiteSpace(c));
            bau.Append(anfuehren ? "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : text);
        }
        Ebene(0);
        return bau.ToString();
    }
}
