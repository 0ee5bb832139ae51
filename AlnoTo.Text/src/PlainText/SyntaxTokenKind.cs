namespace AlnoTo.Text.PlainText;

/// <summary>Art eines Tokens fuer die Syntaxhervorhebung (Schluesselwort / Zeichenfolge / Zahl / Kommentar / Bezeichner / Satzzeichen / Markdown-Auszeichnungen).</summary>
public enum SyntaxTokenKind
{
    /// <summary>
    /// Keyword is value 0 and so the default for an unset token kind.
    /// </summary>
    Keyword,
    String,
    Number,
    Comment,
    Identifier,
    Punctuation,
    Heading,
    Emphasis,
    InlineCode,
}
