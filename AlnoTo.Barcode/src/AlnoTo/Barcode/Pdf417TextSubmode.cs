namespace AlnoTo.Barcode;

/// <summary>
/// PDF417 Text-Kompaktierung Sub-Modi.
/// </summary>
internal enum Pdf417TextSubmode
{
    /// <summary>
    /// Grossbuchstaben-Modus.
    /// </summary>
    Upper,
    /// <summary>
    /// Kleinbuchstaben-Modus.
    /// </summary>
    Lower,
    /// <summary>
    /// Mischmodus. Ziffern und ein paar Satzzeichen.
    /// </summary>
    Mixed,
    /// <summary>
    /// Satzzeichen-Modus.
    /// </summary>
    Punct,
}
