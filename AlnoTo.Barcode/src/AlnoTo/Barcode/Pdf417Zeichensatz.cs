namespace AlnoTo.Barcode;

/// <summary>
/// Zeichensatz fuer die Umwandlung des Eingabetextes in Bytes.
/// </summary>
public enum Pdf417Zeichensatz
{
    /// <summary>
    /// Latin-1 (ISO-8859-1) - jedes Byte 0-255 ist ein Zeichen.
    /// </summary>
    Latin1,
    /// <summary>
    /// UTF-8 - Text wird als UTF-8-Bytes kodiert.
    /// </summary>
    Utf8,
}
