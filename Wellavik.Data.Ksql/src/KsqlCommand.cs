/*
 * Gives a single TDS command a Ksql-typed surface: it accepts only a KsqlConnection and a
 * KsqlTransaction, and it creates KsqlParameter objects. The transaction wrapper is kept here
 * while the base command gets its inner TDS transaction. Execute calls go through the base, and
 * any exception that KsqlException.Wandle can convert is replaced by that conversion. Readers come
 * back wrapped as KsqlDataReader; the sync and async overloads without a behavior argument pass
 * CommandBehavior.Default.
 */
using System.Data;
using System.Data.Common;
using Wellavik.Data.Tds;
using Wellavik.Data.Ksql.Profil;

namespace Wellavik.Data.Ksql;

/// <summary>Ein von MelsaNo verstandener Befehl gegen SQL Server.</summary>
public sealed class KsqlCommand : TdsCommand
{
    /// <summary>
    /// The KsqlTransaction wrapper; the base command stores only its Innen transaction, so the
    /// wrapper must be kept here to be returned by the getter.
    /// </summary>
    KsqlTransaction? _transaktion;

    /// <summary>Legt einen unverbundenen Befehl an.</summary>
    public KsqlCommand()
    {
    }

    /// <summary>Legt einen Befehl mit seinem Text an, optional auf einer MelsaNo-Verbindung.</summary>
    public KsqlCommand(string? commandText, KsqlConnection? connection = null)
        : base(commandText, connection)
    {
    }

    /// <summary>Legt einen Befehl mit seinem Text auf einer MelsaNo-Verbindung in einer Transaktion an.</summary>
    public KsqlCommand(string? commandText, KsqlConnection connection, KsqlTransaction transaction)
        : base(commandText, connection)
    {
        // Set after the base constructor so the property setter forwards the inner transaction to
        // the base command as well.
        Transaction = transaction;
    }

    /// <summary>Die Verbindung, auf der der Befehl läuft.</summary>
    public new KsqlConnection? Connection { get => (KsqlConnection?)base.Connection; set => base.Connection = value; }

    /// <inheritdoc />
    protected override DbConnection? DbConnection
    {
        get => Connection;
        // Null is allowed and clears the connection; a non-Ksql connection throws
        // ArgumentException rather than being accepted by the base.
        set => Connection = value switch
        {
            null => null,
            KsqlConnection k => k,
            _ => throw new ArgumentException("Ein KsqlCommand braucht eine KsqlConnection.", nameof(value)),
        };
    }

    /// <summary>Die Transaktion, in der der Befehl läuft; eine abgeschlossene gilt als keine.</summary>
    public new KsqlTransaction? Transaction
    {
        // When the stored transaction reports a null Connection, this returns null; the field
        // itself is not cleared.
        get => _transaktion is { Connection: null } ? null : _transaktion;
        // Storing the wrapper and forwarding value?.Innen keep both sides in step; null clears
        // both.
        set { _transaktion = value; base.Transaction = value?.Innen; }
    }

    /// <inheritdoc />
    protected override DbTransaction? DbTransaction
    {
        get => Transaction;
        // Only null or a KsqlTransaction gets through; other DbTransaction types throw, so the
        // base never receives a foreign transaction.
        set => Transaction = value switch
        {
            null => null,
            KsqlTransaction t => t,
            _ => throw new ArgumentException("Ein KsqlCommand braucht eine KsqlTransaction.", nameof(value)),
        };
    }

    /// <summary>Legt einen neuen SQL-Parameter an.</summary>
    public new KsqlParameter CreateParameter() => new();

    /// <inheritdoc />
    protected override DbParameter CreateDbParameter() => CreateParameter();

    /// <inheritdoc />
    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        // Wandle is called in the exception filter: a null result lets the original exception
        // propagate as is, and a non-null result is thrown instead.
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
    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The base scalar path reads its value through the Skalar override below, which uses
            // Spaltenprofil.Skalar.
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
    public new KsqlDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

    /// <inheritdoc />
    public new KsqlDataReader ExecuteReader(CommandBehavior behavior) => (KsqlDataReader)ExecuteDbDataReader(behavior);

    /// <inheritdoc />
    public new Task<KsqlDataReader> ExecuteReaderAsync(CancellationToken cancellationToken = default)
        => ExecuteReaderAsync(CommandBehavior.Default, cancellationToken);

    /// <inheritdoc />
    public new async Task<KsqlDataReader> ExecuteReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken = default)
        => (KsqlDataReader)await ExecuteDbDataReaderAsync(behavior, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        try
        {
            // The base result is cast to TdsDataReader and wrapped, so both ExecuteReaderAsync
            // overloads can cast to KsqlDataReader; an error while opening the reader goes through
            // the same Wandle translation.
            return new KsqlDataReader((TdsDataReader)await base.ExecuteDbDataReaderAsync(behavior, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception fehler) when (KsqlException.Wandle(fehler) is { } k)
        {
            throw k;
        }
    }
}
