namespace AlnoTo.Layout.Vorlagen;

/// <summary>Art eines Datenwertes im Vorlagen-Modell.</summary>
public enum DatenArt
{
    /// <summary>Kein Wert vorhanden.</summary>
    Leer,

    /// <summary>Textwert.</summary>
    Text,

    /// <summary>Numerischer Wert.</summary>
    Zahl,

    /// <summary>Datum.</summary>
    Datum,

    /// <summary>Bilddaten.</summary>
    Bild,

    /// <summary>Verweis.</summary>
    Verweis
}
