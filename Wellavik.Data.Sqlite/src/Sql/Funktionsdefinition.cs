namespace Wellavik.Data.Sqlite.Sql;

/// <summary>
/// Eine Funktion der Engine: ihr Name, die erlaubte Zahl der Argumente und entweder der Körper
/// einer skalaren Funktion oder die Erzeugung des Zustands eines Aggregats.
/// </summary>
internal sealed class Funktionsdefinition(string name, int minArgumente, int maxArgumente, Skalarfunktion? skalar, Func<Aggregatzustand>? aggregat)
{
    internal string Name { get; } = name;

    internal int MinArgumente { get; } = minArgumente;

    internal int MaxArgumente { get; } = maxArgumente;

    internal Skalarfunktion? Skalar { get; } = skalar;

    internal Func<Aggregatzustand>? Aggregat { get; } = aggregat;
}
