using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>
/// Der Weg, den der <see cref="Planer"/> für eine Tabellenquelle wählt: die Art, der Index und die
/// Ausdrücke, die ihn treiben.
/// </summary>
internal sealed class Zugriff
{
    /// <summary>Der volle Durchlauf.</summary>
    internal static readonly Zugriff Vollscan = new();

    internal Zugriffsart Art { get; init; }

    /// <summary>Der Index bei <see cref="Zugriffsart.Index"/>.</summary>
    internal Indexdefinition? Index { get; init; }

    /// <summary>Die Werte der Gleichheiten: je Schlüsselspalte einer, bei der Liste alle Elemente.</summary>
    internal List<Ausdruck> Gleich { get; } = [];

    /// <summary>Die Vergleichsaffinität je Schlüsselspalte.</summary>
    internal List<Affinitaetsart?> Affinitaeten { get; } = [];

    /// <summary>Die Kollation je Schlüsselspalte.</summary>
    internal List<Kollation> Kollationen { get; } = [];

    /// <summary>Ob die Schlüsselspalte absteigend sortiert ist.</summary>
    internal List<bool> Absteigend { get; } = [];

    /// <summary>Die Namen der Schlüsselspalten für den Plantext.</summary>
    internal List<string> Feldnamen { get; } = [];

    /// <summary>Die Grenzen eines Rowid-Bereichs, die rowid links gedacht.</summary>
    internal List<(Ausdruck Wert, Binaerart Art)> Grenzen { get; } = [];
}
