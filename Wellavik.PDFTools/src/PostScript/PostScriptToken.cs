namespace Wellavik.PDFTools.PostScript;

/// <summary>
/// Element einer PostScript-Tokenfolge, wie sie der Scanner aus einer Type-1-Schrift (PFB/PFA-Datei) liefert.
/// <para>
/// Neben Art und Text enthaelt das Token je nach Art den Ganzzahl- oder Realwert bzw. die Bytes einer
/// Zeichenkette sowie die Position im Quelltext.
/// </para>
/// </summary>
internal sealed record PostScriptToken(
    PostScriptTokenKind Kind,
    string Text,
    long IntegerValue = 0,
    double RealValue = 0d,
    byte[]? Bytes = null)
{
    /// <summary>
    /// Index of the token's first character in the scanned text, including a leading '/', '(' or
    /// '&lt;'.
    /// </summary>
    public int SourceStart { get; init; }
    /// <summary>
    /// Exclusive end, one past the last character. The scanner sets both properties after
    /// construction.
    /// </summary>
    public int SourceEnd { get; init; }
}

internal enum PostScriptTokenKind
{
    Integer,
    Real,
    /// <summary>Woertlich geschriebener Name, z. B. /Foo.</summary>
    LiteralName,
    /// <summary>Ausfuehrbarer Name, z. B. Foo oder //Foo.</summary>
    ExecutableName,
    /// <summary>Zeichenkette in Klammern, z. B. (...).</summary>
    StringLiteral,
    /// <summary>Hexadezimale Zeichenkette zum Beispiel <48454C4C4F> (angle-bracket form).</summary>
    HexString,
    ArrayOpen,
    ArrayClose,
    ProcedureOpen,
    ProcedureClose,
}
