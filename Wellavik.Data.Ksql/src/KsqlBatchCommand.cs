using System.Data.Common;
using Wellavik.Data.Tds;

namespace Wellavik.Data.Ksql;

/// <summary>Ein Befehl in einem <see cref="KsqlBatch"/>.</summary>
public sealed class KsqlBatchCommand : TdsBatchCommand
{
    /// <summary>Legt einen leeren Befehl an.</summary>
    public KsqlBatchCommand() { }

    /// <summary>Legt einen Befehl mit seinem Text an.</summary>
    public KsqlBatchCommand(string? commandText) : base(commandText) { }

    /// <inheritdoc />
    public override DbParameter CreateParameter() => new KsqlParameter();
}
