/*
 * Wraps the TDS batch so that it runs only on a KsqlConnection and, optionally, a KsqlTransaction.
 * Setting the transaction stores the wrapper here and hands its inner TDS transaction to the base.
 * Each execute path delegates to the base class. A failure is rethrown as the exception
 * KsqlException.Wandle makes from it. Readers from the base are wrapped in a KsqlDataReader, and
 * scalar values are read through Spaltenprofil.Skalar.
 */
using System.Data;
using System.Data.Common;
using Wellavik.Data.Tds;
using Wellavik.Data.Ksql.Profil;

namespace Wellavik.Data.Ksql;

/// <summary>Ein von MelsaNo verstandener Abfragenbatch; mehrere Abfragen teilen einen Auftrag.</summary>
public sealed class KsqlBatch : TdsBatch
{
    /// <summary>
    /// Holds the wrapper transaction; the base class only ever sees its Innen value, so this field
    /// is the only way back to the KsqlTransaction.
    /// </summary>
    KsqlTransaction? _transaktion;

    /// <summary>Legt einen unverbundenen Abfragenbatch an.</summary>
    public KsqlBatch() { }

    /// <summary>Legt einen Abfragenbatch fest, der auf einer offenen MelsaNo-Verbindung läuft.</summary>
    public KsqlBatch(KsqlConnection connection, KsqlTransaction? transaction = null)
        : base(connection, null)
    {
        // Goes through the property rather than the field, so the base batch also receives the
        // inner transaction; passing null to the base constructor leaves it unset until here.
        Transaction = transaction;
    }

    /// <summary>Die Verbindung, auf der der Batch läuft.</summary>
    public new KsqlConnection? Connection { get => (KsqlConnection?)base.Connection; set => base.Connection = value; }

    /// <inheritdoc />
    protected override DbConnection? DbConnection
    {
        get => Connection;
        // A null clears the connection, and a KsqlConnection is passed through. Any other
        // DbConnection is rejected with ArgumentException instead of being cast.
        set => Connection = value switch
        {
            null => null,
            KsqlConnection k => k,
            _ => throw new ArgumentException("Ein KsqlBatch braucht eine KsqlConnection.", nameof(value)),
        };
    }

    /// <summary>Die Transaktion, in der der Batch läuft.</summary>
    public new KsqlTransaction? Transaction
    {
        // When the stored transaction reports a null Connection, the getter yields null, although
        // the field still holds it.
        get => _transaktion is { Connection: null } ? null : _transaktion;
        // Both sides are set together: assigning null clears the wrapper and the base transaction
        // alike.
        set { _transaktion = value; base.Transaction = value?.Innen; }
    }

    /// <inheritdoc />
    protected override DbTransaction? DbTransaction
    {
        get => Transaction;
        // Same rule as the connection setter: only null or a KsqlTransaction is accepted.
        set => Transaction = value switch
        {
            null => null,
            KsqlTransaction t => t,
            _ => throw new ArgumentException("Ein KsqlBatch braucht eine KsqlTransaction.", nameof(value)),
        };
    }

    /// <summary>Legt einen neuen Befehl des Batches an.</summary>
    public new KsqlBatchCommand CreateBatchCommand() => new();

    /// <inheritdoc />
    protected override DbBatchCommand CreateDbBatchCommand() => CreateBatchCommand();

    /// <inheritdoc />
    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken = default)
    {
        // The filter runs Wandle first; if it returns null the original exception propagates
        // untouched, otherwise the converted one is thrown in its place.
        try
        {
            return await base.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } k)
        {
            throw k;
        }
    }

    /// <inheritdoc />
    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Same translation as for non-queries, around the scalar path that reads through
            // Skalar.
            return await base.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } k)
        {
            throw k;
        }
    }

    /// <inheritdoc />
    internal override object? Skalar(TdsDataReader leser) => Spaltenprofil.Skalar(leser);

    /// <inheritdoc />
    public new KsqlDataReader ExecuteReader(CommandBehavior behavior = CommandBehavior.Default)
        => (KsqlDataReader)ExecuteDbDataReader(behavior);

    /// <inheritdoc />
    public new async Task<KsqlDataReader> ExecuteReaderAsync(CancellationToken cancellationToken = default)
        => (KsqlDataReader)await ExecuteDbDataReaderAsync(CommandBehavior.Default, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        try
        {
            // The cast assumes the base reader is a TdsDataReader; wrapping it here is what lets
            // ExecuteReader and ExecuteReaderAsync cast the result to KsqlDataReader.
            return new KsqlDataReader((TdsDataReader)await base.ExecuteDbDataReaderAsync(behavior, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } k)
        {
            throw k;
        }
    }
}
