/*
 * Runs a list of batch commands on one connection. Non-query and prepare calls build a separate
 * SqliteCommand for each entry, copying the batch's connection, transaction, timeout and the
 * entry's parameters. Reader and scalar calls instead join all texts into one command with all
 * parameters. The command currently running is remembered so Cancel can reach it. The async
 * methods check the token once and then run synchronously.
 */
using System.Data;
using System.Data.Common;

namespace Wellavik.Data.Sqlite;

/// <summary>
/// Ein Stapel von Befehlen auf einer Verbindung; jeder Befehl läuft als eigener
/// <see cref="SqliteCommand"/>, der Leser liefert ihre Ergebnisse nacheinander.
/// </summary>
public sealed class SqliteBatch : DbBatch
{
    /// <summary>
    /// Set before each command runs, and not cleared afterwards, so Cancel targets the last command
    /// started.
    /// </summary>
    private SqliteCommand? _laufend;

    /// <summary>Die Befehle des Stapels.</summary>
    public new Befehle BatchCommands { get; } = new();

    /// <inheritdoc/>
    protected override DbBatchCommandCollection DbBatchCommands => BatchCommands;

    /// <inheritdoc/>
    public override int Timeout { get; set; } = 30;

    /// <summary>Die Verbindung.</summary>
    public new SqliteConnection? Connection { get; set; }

    /// <inheritdoc/>
    protected override DbConnection? DbConnection
    {
        get => Connection;
        set => Connection = (SqliteConnection?)value;
    }

    /// <summary>Die Transaktion.</summary>
    public new SqliteTransaction? Transaction { get; set; }

    /// <inheritdoc/>
    protected override DbTransaction? DbTransaction
    {
        get => Transaction;
        set => Transaction = (SqliteTransaction?)value;
    }

    /// <inheritdoc/>
    public override void Cancel() => _laufend?.Cancel();

    /// <inheritdoc/>
    public override void Prepare()
    {
        // Each entry is prepared through its own freshly built command.
        foreach (SqliteBatchCommand b in BatchCommands)
            Befehl(b).Prepare();
    }

    /// <inheritdoc/>
    public override Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        Prepare();
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    protected override DbBatchCommand CreateDbBatchCommand() => new SqliteBatchCommand();

    /// <summary>Führt alle Befehle aus; die Summe der Änderungen.</summary>
    public override int ExecuteNonQuery()
    {
        int summe = 0;
        foreach (SqliteBatchCommand b in BatchCommands)
        {
            var befehl = Befehl(b);
            _laufend = befehl;
            try
            {
                // The raw count is stored on the entry. Negative counts add nothing to the sum:
                // counts of -1 and 2 give 2.
                int n = befehl.ExecuteNonQuery();
                b.RecordsAffectedIntern = n;
                summe += Math.Max(0, n);
            }
            catch (SqliteException ex)
            {
                // Rethrows with the same message, error code and position, adding the failing
                // batch command as Befehl. Entries before it have already run and keep their
                // counts; later entries do not run.
                throw new SqliteException(ex.Message, ex.SqliteErrorCode, ex, ex.Position) { Befehl = b };
            }
        }
        return summe;
    }

    /// <inheritdoc/>
    public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(ExecuteNonQuery());
    }

    /// <summary>Der erste Wert des ersten Befehls mit Ergebnis.</summary>
    public override object? ExecuteScalar()
    {
        using DbDataReader leser = ExecuteDbDataReader(CommandBehavior.Default);
        // Returns the first column of the first row the reader yields, or null if it yields no
        // row.
        return leser.Read() ? leser.GetValue(0) : null;
    }

    /// <inheritdoc/>
    public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(ExecuteScalar());
    }

    /// <summary>
    /// Ein Leser über allen Befehlen: die Texte laufen als ein Text, ihre Parameter zusammen.
    /// </summary>
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        // Texts are joined with a semicolon and a newline: "SELECT 1" and "SELECT 2" become
        // "SELECT 1;\nSELECT 2". Parameters of all entries are added to this single command in
        // entry order.
        var befehl = new SqliteCommand(string.Join(";\n", BatchCommands.Select(b => b.CommandText)), Connection)
        {
            Transaction = Transaction,
            CommandTimeout = Timeout,
        };
        foreach (SqliteBatchCommand b in BatchCommands)
        {
            foreach (SqliteParameter p in b.Parameters)
                befehl.Parameters.Add(p);
        }
        _laufend = befehl;
        return befehl.ExecuteReader(behavior);
    }

    /// <inheritdoc/>
    protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(ExecuteDbDataReader(behavior));
    }

    /// <summary>
    /// Adds the entry's parameter objects to the new command's own collection.
    /// </summary>
    private SqliteCommand Befehl(SqliteBatchCommand b)
    {
        var befehl = new SqliteCommand(b.CommandText, Connection) { Transaction = Transaction, CommandTimeout = Timeout };
        foreach (SqliteParameter p in b.Parameters)
            befehl.Parameters.Add(p);
        return befehl;
    }

    /// <summary>Die Befehle eines Stapels.</summary>
    public sealed class Befehle : DbBatchCommandCollection
    {
        private readonly List<SqliteBatchCommand> _liste = [];

        /// <inheritdoc/>
        public override int Count => _liste.Count;

        /// <inheritdoc/>
        public override bool IsReadOnly => false;

        /// <inheritdoc/>
        public override void Add(DbBatchCommand item) => _liste.Add((SqliteBatchCommand)item);

        /// <inheritdoc/>
        public override void Clear() => _liste.Clear();

        /// <inheritdoc/>
        public override bool Contains(DbBatchCommand item) => _liste.Contains((SqliteBatchCommand)item);

        /// <inheritdoc/>
        public override void CopyTo(DbBatchCommand[] array, int arrayIndex)
        {
            // Writes from arrayIndex on. An array that is too short fails at the array access.
            for (int i = 0; i < _liste.Count; i++)
                array[arrayIndex + i] = _liste[i];
        }

        /// <inheritdoc/>
        public override IEnumerator<DbBatchCommand> GetEnumerator() => _liste.GetEnumerator();

        /// <inheritdoc/>
        public override int IndexOf(DbBatchCommand item) => _liste.IndexOf((SqliteBatchCommand)item);

        /// <inheritdoc/>
        public override void Insert(int index, DbBatchCommand item) => _liste.Insert(index, (SqliteBatchCommand)item);

        /// <inheritdoc/>
        public override bool Remove(DbBatchCommand item) => _liste.Remove((SqliteBatchCommand)item);

        /// <inheritdoc/>
        public override void RemoveAt(int index) => _liste.RemoveAt(index);

        /// <inheritdoc/>
        protected override DbBatchCommand GetBatchCommand(int index) => _liste[index];

        /// <inheritdoc/>
        protected override void SetBatchCommand(int index, DbBatchCommand batchCommand) => _liste[index] = (SqliteBatchCommand)batchCommand;
    }
}
