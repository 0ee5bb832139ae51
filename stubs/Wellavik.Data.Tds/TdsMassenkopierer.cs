// Steht für den Massenkopierer des TDS-Treibers Wellavik.Data.Tds: SqlBulkCopy über eine Zeilenfolge.
using System.Collections;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Wellavik.Data.Tds;

/// <summary>Schreibt Zeilen als Massenkopierstrom in eine Tabelle; die Spaltentypen gibt das Zielschema.</summary>
public sealed class TdsMassenkopierer(TdsConnection verbindung)
{
    public string Zieltabelle { get; set; } = string.Empty;

    public int Stapelgroesse { get; set; }

    /// <summary>Schreibt die Zeilen (ein <see langword="null"/>-Feld ist NULL) und gibt die Zahl der geschriebenen zurück.</summary>
    public async Task<long> SchreibeAsync(IReadOnlyList<string> spalten, IEnumerable<IReadOnlyList<object>> zeilen, CancellationToken abbruch)
    {
        using var kopie = new SqlBulkCopy(verbindung.Innen)
        {
            DestinationTableName = Zieltabelle,
            BatchSize = Stapelgroesse,
            BulkCopyTimeout = 0,
            EnableStreaming = true,
        };
        foreach (var spalte in spalten)
            kopie.ColumnMappings.Add(spalte, spalte);
        using var leser = new Zeilenleser(spalten, zeilen);
        try
        {
            await kopie.WriteToServerAsync(leser, abbruch).ConfigureAwait(false);
        }
        catch (SqlException fehler)
        {
            throw new TdsException(fehler);
        }
        return kopie.RowsCopied64;
    }

    /// <summary>Liest die Zeilenfolge vorwärts als Datenleser.</summary>
    private sealed class Zeilenleser(IReadOnlyList<string> spalten, IEnumerable<IReadOnlyList<object>> zeilen) : DbDataReader
    {
        private readonly IEnumerator<IReadOnlyList<object>> _zeilen = zeilen.GetEnumerator();

        public override int FieldCount => spalten.Count;
        public override int Depth => 0;
        public override bool HasRows => true;
        public override bool IsClosed => false;
        public override int RecordsAffected => -1;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override bool Read() => _zeilen.MoveNext();
        public override bool NextResult() => false;
        public override object GetValue(int ordinal) => _zeilen.Current[ordinal] ?? DBNull.Value;
        public override bool IsDBNull(int ordinal) => _zeilen.Current[ordinal] is null;
        public override string GetName(int ordinal) => spalten[ordinal];
        public override int GetOrdinal(string name) => spalten.ToList().IndexOf(name);
        public override Type GetFieldType(int ordinal) => typeof(string);
        public override string GetDataTypeName(int ordinal) => "nvarchar";
        public override string GetString(int ordinal) => (string)GetValue(ordinal);
        public override int GetValues(object[] values)
        {
            var anzahl = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < anzahl; i++) values[i] = GetValue(i);
            return anzahl;
        }
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        public override bool GetBoolean(int ordinal) => throw new NotSupportedException();
        public override byte GetByte(int ordinal) => throw new NotSupportedException();
        public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override char GetChar(int ordinal) => throw new NotSupportedException();
        public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override DateTime GetDateTime(int ordinal) => throw new NotSupportedException();
        public override decimal GetDecimal(int ordinal) => throw new NotSupportedException();
        public override double GetDouble(int ordinal) => throw new NotSupportedException();
        public override float GetFloat(int ordinal) => throw new NotSupportedException();
        public override Guid GetGuid(int ordinal) => throw new NotSupportedException();
        public override short GetInt16(int ordinal) => throw new NotSupportedException();
        public override int GetInt32(int ordinal) => throw new NotSupportedException();
        public override long GetInt64(int ordinal) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _zeilen.Dispose();
            base.Dispose(disposing);
        }
    }
}
