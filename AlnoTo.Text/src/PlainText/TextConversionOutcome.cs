namespace AlnoTo.Text.PlainText;

/// <summary>Ergebnis einer Zeichencodierungs-Konvertierung einer Datei.</summary>
public enum TextConversionOutcome
{
    /// <summary>
    /// Converted is value 0, so a default value reports a conversion, not a skip or failure.
    /// </summary>
    Converted,
    Unchanged,
    SkippedBinary,
    Failed,
}
