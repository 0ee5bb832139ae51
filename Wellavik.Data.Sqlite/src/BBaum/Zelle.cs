namespace Wellavik.Data.Sqlite.BBaum;

/// <summary>
/// Eine Zelle einer Seite eines B-Baums, an ihrer Stelle auf ihrer Seite und berechnet nach
/// fileformat2.html 1.5 und 1.6. Ein Überlauf steht nicht in der Zelle: die Nutzlast hat eine
/// Obergrenze (fileformat2.html 1.6), und darüber hinaus steht eine Kette von Seiten, deren
/// erste Seite die Zelle nennt (Nutzlastformel.Lokal).
/// </summary>
internal readonly struct Zelle
{
    /// <summary>
    /// Die Seite des linken Kindes einer Innenzelle; in einer Blattzelle null.
    /// fileformat2.html 1.5.
    /// </summary>
    internal uint LinkesKind { get; init; }

    /// <summary>
    /// Der Rowid einer Zelle der Tabelle, fileformat2.html 1.5.
    /// </summary>
    internal long Rowid { get; init; }

    /// <summary>
    /// Die Zahl der Bytes der Nutzlast, fileformat2.html 1.5. Null in einer Innenseite der
    /// Tabelle, denn die trägt keine Nutzlast.
    /// </summary>
    internal long Gesamt { get; init; }

    /// <summary>
    /// Der Beginn der lokalen Bytes der Nutzlast auf ihrer Seite, fileformat2.html 1.5.
    /// </summary>
    internal int LokalBeginn { get; init; }

    /// <summary>
    /// Die Zahl der Bytes der Nutzlast auf ihrer Seite (fileformat2.html 1.6); steht eine
    /// Übertrag­seite dahinter, folgt hier noch der Zeiger auf sie.
    /// </summary>
    internal int LokalLaenge { get; init; }

    /// <summary>
    /// Der Zeiger auf den Überlauf der Nutzlast auf die früheste Seite, fileformat2.html 1.6;
    /// null, wenn sie ganz auf der Seite steht.
    /// </summary>
    internal uint ErsteOverflowseite { get; init; }
}
