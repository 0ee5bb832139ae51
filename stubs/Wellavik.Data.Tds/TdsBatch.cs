// Steht für den Batch des TDS-Treibers Wellavik.Data.Tds: eine ableitbare Hülle um SqlBatch.
using System.Collections;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Wellavik.Data.Tds;

/// <summary>Mehrere TDS-Befehle in einem Auftrag.</summary>
public class TdsBatch : DbBatch
{
    private readonly TdsBatchCommandCollection _befehle = new();

    public TdsBatch()
    {
    }

    public TdsBatch(TdsConnection? connection, TdsTransaction? transaction)
    {
        Connection = connection;
        Transaction = transaction;
    }

    public new TdsConnection? Connection { get; set; }

    protected override DbConnection? DbConnection { get => Connection; set => Connection = (TdsConnection?)value; }

    public new TdsTransaction? Transaction { get; set; }

    protected override DbTransaction? DbTransaction { get => Transaction; set => Transaction = (TdsTransaction?)value; }

    protected override DbBatchCommandCollection DbBatchCommands => _befehle;

    public override int Timeout { get; set; } = 30;

    protected override DbBatchCommand CreateDbBatchCommand() => new TdsBatchCommand();

    public override void Cancel()
    {
    }

    public override void Prepare()
    {
    }

    public override Task PrepareAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public override int ExecuteNonQuery() => ExecuteNonQueryAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken = default)
    {
        using var batch = Baue();
        try
        {
            return await batch.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException fehler)
        {
            throw new TdsException(fehler);
        }
    }

    public override object? ExecuteScalar() => ExecuteScalarAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken = default)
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
        var batch = Baue();
        try
        {
            var start = Connection?.Mitschnitt?.Anzahl ?? 0;
            return new TdsDataReader(await batch.ExecuteReaderAsync(behavior, cancellationToken).ConfigureAwait(false), Connection?.Mitschnitt, start);
        }
        catch (SqlException fehler)
        {
            throw new TdsException(fehler);
        }
    }

    private SqlBatch Baue()
    {
        var batch = new SqlBatch(Connection?.Innen, Transaction?.Innen) { Timeout = Timeout };
        foreach (TdsBatchCommand befehl in _befehle)
        {
            var sql = new SqlBatchCommand(befehl.CommandText, befehl.CommandType);
            foreach (DbParameter parameter in befehl.Parameters)
                sql.Parameters.Add(TdsCommand.Sql(parameter));
            befehl.Innen = sql;
            batch.BatchCommands.Add(sql);
        }
        return batch;
    }
}

/// <summary>Ein Befehl eines <see cref="TdsBatch"/>.</summary>
public class TdsBatchCommand : DbBatchCommand
{
    private readonly TdsParameterCollection _parameter = new();

    public TdsBatchCommand()
    {
    }

    public TdsBatchCommand(string? commandText) => CommandText = commandText ?? string.Empty;

    /// <summary>Der SqlClient-Befehl des letzten Laufs.</summary>
    internal SqlBatchCommand? Innen { get; set; }

    public override string CommandText { get; set; } = string.Empty;
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override int RecordsAffected => Innen?.RecordsAffected ?? -1;
    protected override DbParameterCollection DbParameterCollection => _parameter;
    public override bool CanCreateParameter => true;
    public override DbParameter CreateParameter() => new SqlParameter();
}

internal sealed class TdsBatchCommandCollection : DbBatchCommandCollection
{
    private readonly List<DbBatchCommand> _liste = [];

    public override int Count => _liste.Count;
    public override bool IsReadOnly => false;
    public override void Add(DbBatchCommand item) => _liste.Add(item);
    public override void Clear() => _liste.Clear();
    public override bool Contains(DbBatchCommand item) => _liste.Contains(item);
    public override void CopyTo(DbBatchCommand[] array, int arrayIndex) => _liste.CopyTo(array, arrayIndex);
    public override IEnumerator<DbBatchCommand> GetEnumerator() => _liste.GetEnumerator();
    public override int IndexOf(DbBatchCommand item) => _liste.IndexOf(item);
    public override void Insert(int index, DbBatchCommand item) => _liste.Insert(index, item);
    public override bool Remove(DbBatchCommand item) => _liste.Remove(item);
    public override void RemoveAt(int index) => _liste.RemoveAt(index);
    protected override DbBatchCommand GetBatchCommand(int index) => _liste[index];
    protected override void SetBatchCommand(int index, DbBatchCommand batchCommand) => _liste[index] = batchCommand;
}
