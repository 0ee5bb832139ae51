// Steht für den Befehl des TDS-Treibers Wellavik.Data.Tds: eine ableitbare Hülle um SqlCommand.
using System.Collections;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Wellavik.Data.Tds;

/// <summary>Ein TDS-Befehl.</summary>
public class TdsCommand : DbCommand
{
    private readonly SqlCommand _innen = new();
    private readonly TdsParameterCollection _parameter = new();
    private TdsConnection? _verbindung;
    private TdsTransaction? _transaktion;

    public TdsCommand()
    {
    }

    public TdsCommand(string? commandText, TdsConnection? connection = null)
    {
        CommandText = commandText;
        Connection = connection;
    }

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string CommandText { get => _innen.CommandText; set => _innen.CommandText = value ?? string.Empty; }
    public override int CommandTimeout { get => _innen.CommandTimeout; set => _innen.CommandTimeout = value; }
    public override CommandType CommandType { get => _innen.CommandType; set => _innen.CommandType = value; }
    public override bool DesignTimeVisible { get => _innen.DesignTimeVisible; set => _innen.DesignTimeVisible = value; }
    public override UpdateRowSource UpdatedRowSource { get => _innen.UpdatedRowSource; set => _innen.UpdatedRowSource = value; }

    public new TdsConnection? Connection
    {
        get => _verbindung;
        set { _verbindung = value; _innen.Connection = value?.Innen; }
    }

    protected override DbConnection? DbConnection { get => Connection; set => Connection = (TdsConnection?)value; }

    public new TdsTransaction? Transaction
    {
        get => _transaktion;
        set { _transaktion = value; _innen.Transaction = value?.Innen; }
    }

    protected override DbTransaction? DbTransaction { get => Transaction; set => Transaction = (TdsTransaction?)value; }

    protected override DbParameterCollection DbParameterCollection => _parameter;

    protected override DbParameter CreateDbParameter() => new SqlParameter();

    public override void Cancel() => _innen.Cancel();

    public override void Prepare() => _innen.Prepare();

    public override int ExecuteNonQuery() => ExecuteNonQueryAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        Uebertrage();
        try
        {
            return await _innen.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException fehler)
        {
            throw new TdsException(fehler);
        }
    }

    public override object? ExecuteScalar() => ExecuteScalarAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        var leser = await LeserAsync(CommandBehavior.Default, cancellationToken).ConfigureAwait(false);
        await using (leser.ConfigureAwait(false))
        {
            return await leser.ReadAsync(cancellationToken).ConfigureAwait(false) ? Skalar(leser) : null;
        }
    }

    /// <summary>Der Skalarwert aus der ersten Spalte der ersten Zeile.</summary>
    internal virtual object? Skalar(TdsDataReader leser) => leser.GetValue(0);

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        => ExecuteDbDataReaderAsync(behavior, CancellationToken.None).GetAwaiter().GetResult();

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        => await LeserAsync(behavior, cancellationToken).ConfigureAwait(false);

    private async Task<TdsDataReader> LeserAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        Uebertrage();
        try
        {
            var start = Connection?.Mitschnitt?.Anzahl ?? 0;
            return new TdsDataReader(await _innen.ExecuteReaderAsync(behavior, cancellationToken).ConfigureAwait(false), Connection?.Mitschnitt, start);
        }
        catch (SqlException fehler)
        {
            throw new TdsException(fehler);
        }
    }

    private void Uebertrage()
    {
        _innen.Parameters.Clear();
        foreach (DbParameter parameter in _parameter)
            _innen.Parameters.Add(Sql(parameter));
    }

    /// <summary>Ein Parameter in der Form, die SqlClient annimmt.</summary>
    internal static SqlParameter Sql(DbParameter parameter) => parameter as SqlParameter ?? new SqlParameter
    {
        ParameterName = parameter.ParameterName,
        DbType = parameter.DbType,
        Direction = parameter.Direction,
        Size = parameter.Size,
        IsNullable = parameter.IsNullable,
        Value = parameter.Value ?? DBNull.Value,
    };

    protected override void Dispose(bool disposing)
    {
        if (disposing) _innen.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Die Parameter eines TDS-Befehls; sie gehen beim Ausführen an SqlClient.</summary>
internal sealed class TdsParameterCollection : DbParameterCollection
{
    private readonly List<DbParameter> _liste = [];

    public override int Count => _liste.Count;
    public override object SyncRoot => ((ICollection)_liste).SyncRoot;
    public override int Add(object value) { _liste.Add((DbParameter)value); return _liste.Count - 1; }
    public override void AddRange(Array values) { foreach (var wert in values) Add(wert!); }
    public override void Clear() => _liste.Clear();
    public override bool Contains(object value) => value is DbParameter p && _liste.Contains(p);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)_liste).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => _liste.GetEnumerator();
    public override int IndexOf(object value) => value is DbParameter p ? _liste.IndexOf(p) : -1;
    public override int IndexOf(string parameterName) => _liste.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
    public override void Insert(int index, object value) => _liste.Insert(index, (DbParameter)value);
    public override void Remove(object value) => _liste.Remove((DbParameter)value);
    public override void RemoveAt(int index) => _liste.RemoveAt(index);
    public override void RemoveAt(string parameterName) => _liste.RemoveAt(IndexOf(parameterName));
    protected override DbParameter GetParameter(int index) => _liste[index];
    protected override DbParameter GetParameter(string parameterName) => _liste[IndexOf(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => _liste[index] = value;
    protected override void SetParameter(string parameterName, DbParameter value) => _liste[IndexOf(parameterName)] = value;
}
