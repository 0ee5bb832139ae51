using Wellavik.Data.Sqlite.Sql;

namespace Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Ein einzelnes Modulargument in der Form wie es unmittelbar im Quelltext steht,
/// zuzüglich der tokenisierten Darstellung.
/// </summary>
/// <param name="Text">Das Argument als genau ausgeschnittener Text.</param>
/// <param name="Zeichen">Die in diesem Argument gesammelten Token.</param>
internal sealed record Modulargument(string Text, List<Token> Zeichen);
