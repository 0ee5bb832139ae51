namespace AlnoTo.Barcode;

/// <summary>
/// Modus für Prüfziffern-Berechnung und -Verifikation.
/// </summary>
public enum CheckDigitMode
{
    /// <summary>Keine Prüfung - Prüfziffer muss bereits im Input enthalten sein.</summary>
    None,
    /// <summary>Prüfziffer automatisch berechnen und anhängen.</summary>
    Calculate,
    /// <summary>Prüfziffer aus Input extrahieren und gegen Berechnung verifizieren.</summary>
    Verify,
}
