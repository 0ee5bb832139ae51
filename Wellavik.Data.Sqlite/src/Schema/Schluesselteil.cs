/*
 * Readonly record struct pairing Cid with Kollation and Absteigend, compared by value.
 */
namespace Wellavik.Data.Sqlite.Schema
{
    internal readonly record struct Schluesselteil(
        int Cid,
        string Kollation,
        bool Absteigend)
    {
    }
}
