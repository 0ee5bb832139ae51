namespace AlnoTo.Text.PlainText;

/// <summary>Sprachprofil fuer die Syntaxhervorhebung; die Tokens werden nach <see cref="AlnoTo.Text.PlainText.SyntaxTokenKind"/> eingefaerbt.</summary>
public enum SyntaxLanguage
{
    /// <summary>
    /// Json is value 0 and so the default for an unset field.
    /// </summary>
    Json,
    Xml,
    Css,
    Markdown,
    CSharp,
    Html,
}
