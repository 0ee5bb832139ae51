// Steht für den MySQL-Treiber Wellavik.Data.MySql, der nicht im Baum liegt: eine dünne Hülle um
// MySqlConnector mit den Namen, die melsano ruft (dessen Klassen sind versiegelt, Port ist dort
// uint, EscapeCharacter ein char und ein Serverfehler nicht als solcher ausgewiesen).
using System.Data;
using System.Data.Common;

namespace Wellavik.Data.MySql;

/// <summary>Eine MySQL-/MariaDB-Verbindung.</summary>
public sealed class MySqlConnection : DbConnection
{
    public MySqlConnection(string connectionString) => Innen = new MySqlConnector.MySqlConnection(connectionString);

    internal MySqlConnector.MySqlConnection Innen { get; }

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString
    {
        get => Innen.ConnectionString;
        set => Innen.ConnectionString = value;
    }

    public override string Database => Innen.Database;
    public override string DataSource => Innen.DataSource;
    public override string ServerVersion => Innen.ServerVersion;
    public override ConnectionState State => Innen.State;
    public override void ChangeDatabase(string databaseName) => Innen.ChangeDatabase(databaseName);
    public override void Open() => Innen.Open();
    public override Task OpenAsync(CancellationToken cancellationToken) => Innen.OpenAsync(cancellationToken);
    public override void Close() => Innen.Close();
    protected override DbCommand CreateDbCommand() => Innen.CreateCommand();
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Innen.BeginTransaction(isolationLevel);

    protected override void Dispose(bool disposing)
    {
        if (disposing) Innen.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await Innen.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>Baut einen MySQL-Verbindungstext.</summary>
public sealed class MySqlConnectionStringBuilder
{
    private readonly MySqlConnector.MySqlConnectionStringBuilder _innen = new();

    public string Server { get => _innen.Server; set => _innen.Server = value; }
    public int Port { get => checked((int)_innen.Port); set => _innen.Port = checked((uint)value); }
    public bool AllowLoadLocalInfile { get => _innen.AllowLoadLocalInfile; set => _innen.AllowLoadLocalInfile = value; }
    public bool AllowUserVariables { get => _innen.AllowUserVariables; set => _innen.AllowUserVariables = value; }
    public string UserID { get => _innen.UserID; set => _innen.UserID = value; }
    public string Password { get => _innen.Password; set => _innen.Password = value; }
    public string Database { get => _innen.Database; set => _innen.Database = value; }
    public string ConnectionString => _innen.ConnectionString;
}

/// <summary>Ein Fehler des MySQL-Servers oder der Verbindung.</summary>
public sealed class MySqlException : DbException
{
    internal MySqlException(MySqlConnector.MySqlException fehler) : base(fehler.Message, fehler)
    {
        // Nur ein Fehlerpaket des Servers trägt einen SQLSTATE.
        IsServerError = fehler.SqlState is not null;
    }

    /// <summary>Ob der Server den Befehl abgewiesen hat (und nicht Client oder Transport gescheitert sind).</summary>
    public bool IsServerError { get; }
}
