namespace AlnoTo.Text.PlainText;

/// <summary>Zeilenumbruchfolge beim Speichern einer Textdatei.</summary>
public enum LineEndingStyle
{
    /// <summary>
    /// Crlf is value 0 and so the default for an unset field.
    /// </summary>
    Crlf,
    Lf,
    Cr,
}
