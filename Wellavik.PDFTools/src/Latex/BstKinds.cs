namespace Wellavik.PDFTools.Latex;

/// <summary>BibTeX-Sortierdirektive.</summary>
public enum BibliographySorting
{
    None,
    /// <summary>
    /// Nyt sorts by name, year, title; Nty sorts by name, title, year.
    /// </summary>
    Nyt,
    Nty,
}

/// <summary>Zitierstil des Literaturverzeichnisses.</summary>
public enum BibliographyStyle
{
    Numeric,
    AuthorYear,
}

/// <summary>
/// Befehlsart einer BST-Stilvorlage.
/// </summary>
public enum BstCommandKind
{
    Read,
    Execute,
    Iterate,
    Reverse,
    Sort,
}

public enum BstOpKind
{
    PushInteger,
    PushString,
    PushQuoted,
    PushBlock,
    Invoke,
}

/// <summary>BibTeX-Wertetyp auf dem Ausführungsstapel.</summary>
public enum BstValueKind
{
    /// <summary>
    /// Illegal is value zero, so a default stack value reads as Illegal.
    /// </summary>
    Illegal,
    Integer,
    String,
    Function,
    Missing,
}
