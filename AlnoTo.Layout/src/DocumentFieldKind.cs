namespace AlnoTo.Layout;

/// <summary>Art eines Dokumentfelds.</summary>
public enum DocumentFieldKind {
    /// <summary>Unbekanntes Feld.</summary>
    Unknown,
    /// <summary>Seitennummer.</summary>
    PageNumber,
    /// <summary>Seitenanzahl.</summary>
    PageCount,
    /// <summary>Datum.</summary>
    Date,
    /// <summary>Uhrzeit.</summary>
    Time,
    /// <summary>Dateiname.</summary>
    FileName,
    /// <summary>Titel (Metadaten).</summary>
    Title,
    /// <summary>Autor (Metadaten).</summary>
    Author,
    /// <summary>Verweis.</summary>
    Reference,
    /// <summary>Dokumenteigenschaft.</summary>
    DocumentProperty
}
