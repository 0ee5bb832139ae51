using System.Data;
using System.Data.Common;

namespace Wellavik.Data.Sqlite;

/// <summary>Ein Befehl eines <see cref="SqliteBatch"/>: Text und Parameter.</summary>
public sealed class SqliteBatchCommand : DbBatchCommand
{
    private string _text = string.Empty;

    /// <summary>Ein leerer Befehl.</summary>
    public SqliteBatchCommand()
    {
    }

    /// <summary>Ein Befehl mit Text.</summary>
    public SqliteBatchCommand(string commandText)
    {
        CommandText = commandText;
    }

    /// <inheritdoc/>
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string CommandText
    {
        get => _text;
        set => _text = value ?? string.Empty;
    }

    /// <summary>Nur Text.</summary>
    public override CommandType CommandType
    {
        get => CommandType.Text;
        set
        {
            if (value != CommandType.Text)
                throw new ArgumentException($"CommandType {value} wird nicht unterstützt; nur Text.", nameof(value));
        }
    }

    /// <summary>Die Zahl der geänderten Zeilen – beim nur lesenden Treiber immer 0 oder -1.</summary>
    public override int RecordsAffected => RecordsAffectedIntern;

    internal int RecordsAffectedIntern { get; set; } = -1;

    /// <summary>Die gebundenen Parameter.</summary>
    public new SqliteParameterCollection Parameters { get; } = new();

    /// <inheritdoc/>
    protected override DbParameterCollection DbParameterCollection => Parameters;

    /// <inheritdoc/>
    public override bool CanCreateParameter => true;

    /// <inheritdoc/>
    public override DbParameter CreateParameter() => new SqliteParameter();
}
