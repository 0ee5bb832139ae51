namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Die bevorzugten Betrachter-Einstellungen eines Dokuments
/// (`/ViewerPreferences` im Katalog); das PDF-Normkapitel 12.2.
/// </summary>
public sealed class ViewerPreferences
{
    /// <summary>`/HideToolbar` - Kopfleiste des Betrachters ausblenden.</summary>
    public bool? HideToolbar { get; set; }

    /// <summary>`/HideMenubar` - Menuzeile ausblenden.</summary>
    public bool? HideMenubar { get; set; }

    /// <summary>`/HideWindowUI` - gesamtes Betrachter-Fensterwerk ausblenden.</summary>
    public bool? HideWindowUI { get; set; }

    /// <summary>`/FitWindow` - Dokumentfenster an die Seitengrosse angleichen.</summary>
    public bool? FitWindow { get; set; }

    /// <summary>`/CenterWindow` - Fenster auf den Bildschirm zentrieren.</summary>
    public bool? CenterWindow { get; set; }

    /// <summary>`/DisplayDocTitle` - Dokumenttitel statt des Dateinamens in der Fenstertitelleiste
    /// anzeigen.</summary>
    public bool? DisplayDocTitle { get; set; }

    /// <summary>`/NonFullScreenPageMode` - Modus *ausserhalb* des Vollbilds (`/UseNone`,
    /// `/UseOutlines`, `/UseThumbs`).</summary>
    public PdfPageMode? NonFullScreenPageMode { get; set; }

    /// <summary>`/Direction` - bevorzugte Lese­richtung.</summary>
    public ReadingDirection? Direction { get; set; }

    /// <summary>`/PrintScaling` - Druck­skalierung - am haeufigsten
    /// `/None`, damit jede CAD-/Massstabzeichnung 100 % druckt.</summary>
    public PrintScaling? PrintScaling { get; set; }

    /// <summary>`/Duplex` - bevorzugte Druck-Blattanordnung (Normkapitel 12.2).</summary>
    public DuplexMode? Duplex { get; set; }

    /// <summary>`/NumCopies` - Vorgabe der Druck-Exemplarzahl (Normkapitel 12.2);
    /// `null` laesst den Wert weg, `1` ist die Norm­vorgabe.</summary>
    public int? NumCopies
    {
        get => _numCopies;
        set
        {
            // The pattern "is < 1" does not match null, so null is still accepted and leaves the
            // value out. Only 0 and negative counts throw.
            if (value is < 1)
            {
                throw new ArgumentException(
                    "NumCopies muss mindestens 1 sein.", nameof(value));
            }

            _numCopies = value;
        }
    }

    private int? _numCopies;

    /// <summary>Ob mindestens eine Vorgabe gesetzt ist; sonst entfaellt <c>/ViewerPreferences</c>.</summary>
    public bool HasAnyValue =>
        HideToolbar is not null || HideMenubar is not null || HideWindowUI is not null
        || FitWindow is not null || CenterWindow is not null || DisplayDocTitle is not null
        || NonFullScreenPageMode is not null || Direction is not null || PrintScaling is not null
        || Duplex is not null || _numCopies is not null;
}
