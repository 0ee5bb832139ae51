namespace AlnoTo.Text.PlainText;

/// <summary>
/// Ergebnis der Erkennung der Kodierung einer Textdatei.
/// </summary>
/// <param name="Kind">Die erkannte Kodierung.</param>
/// <param name="Confidence">Wie sicher die Erkennung ist (0 … 1). Eine sichere Erkennung (Byte-Order-Mark, reines
/// 7-Bit-ASCII, gueltige Mehrbyte-Sequenzen) liegt nahe bei 1; bei der statistischen Auswahl einer
/// Ein-Byte-Kodierung liegt sie zwischen 0,4 und 0,75.</param>
/// <param name="HasByteOrderMark">Begann die Datei mit einer Byte-Order-Mark?</param>
/// <param name="ByteOrderMarkLength">Die Laenge der Byte-Order-Mark am Anfang (0, falls keine vorhanden ist).</param>
/// <param name="LooksBinary">Sieht der Inhalt nach Binaerdaten aus?</param>
public readonly record struct TextEncodingDetection(
    TextEncodingKind Kind,
    double Confidence,
    bool HasByteOrderMark,
    int ByteOrderMarkLength,
    bool LooksBinary);
