/*
 * Immutable record of three strings (Name, Ausdruck, Spalte), compared by value.
 */
namespace Wellavik.Data.Sqlite.Schema
{
    internal sealed record Pruefbedingung(
        string Name,
        string Ausdruck,
        string Spalte)
    {
    }
}
