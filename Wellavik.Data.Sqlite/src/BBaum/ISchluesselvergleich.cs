namespace Wellavik.Data.Sqlite.BBaum;

/// <summary>Vergleicht einen gesuchten Schlüssel mit einem Eintrag des B-Baums.</summary>
internal interface ISchluesselvergleich
{
    /// <summary>
    /// Byte spans taken from eintrag stay valid only until its payload is accessed again.
    /// </summary>
    int Vergleiche(Datensatz eintrag);
}
