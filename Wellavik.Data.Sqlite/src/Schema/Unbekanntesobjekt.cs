namespace Wellavik.Data.Sqlite.Schema
{
    /// <summary>
    /// Sealed, so every instance carries only the Schemaobjekt members.
    /// </summary>
    internal sealed class Unbekanntesobjekt : Schemaobjekt
    {
        // Objekt ohne zusätzliche Felder
    }
}
