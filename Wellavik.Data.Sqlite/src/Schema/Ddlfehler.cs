namespace Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Ein <c>CREATE</c>-Text, den der <see cref="Ddlparser"/> nicht versteht; der Schemakatalog führt
/// das Objekt dann als unlesbar mit dieser Meldung als Grund.
/// </summary>
internal sealed class Ddlfehler : Exception
{
    internal Ddlfehler(string meldung)
        : base(meldung)
    {
    }
}
