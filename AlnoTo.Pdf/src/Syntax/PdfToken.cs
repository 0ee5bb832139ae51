namespace AlnoTo.Pdf.Syntax;

/// <summary>PDF-Syntax-Token im Datenstrukturkontext.</summary>
public readonly struct PdfToken
{
    /// <summary>Initialisiert eine neue PDF-Syntax-Token.</summary>
    /// <param name="type">Genauer Typwert.</param>
    /// <param name="position">Byte-Position.</param>
    /// <param name="integer">Ganzzahliger Eingabewert.</param>
    /// <param name="real">Reelle Eingabezahl.</param>
    /// <param name="text">Technischer Kontext in Textform.</param>
    /// <param name="bytes">Bytebestand.</param>
    private PdfToken(PdfTokenType type, int position, long integer, double real, string? text, byte[]? bytes)
    {
        // Tokens are only built through the factory methods. Each factory fills the fields for its
        // type and leaves the rest at 0 or null, so Text is null for strings and Bytes is null for
        // names and keywords.
        Type = type; Position = position; Integer = integer; Real = real; Text = text; Bytes = bytes;
    }

    /// <summary>Genauer Typwert.</summary>
    /// <returns>Technischer Typ des Werts.</returns>
    public PdfTokenType Type { get; }

    /// <summary>Byte-Position.</summary>
    /// <returns>Technischer Numerikwert.</returns>
    public int Position { get; }

    /// <summary>Ganzzahliger Eingabewert.</summary>
    /// <returns>Ganzzahliger technischer Wert.</returns>
    public long Integer { get; }

    /// <summary>Reelle Eingabezahl.</summary>
    /// <returns>Reeller technischer Wert.</returns>
    public double Real { get; }

    /// <summary>Technischer Kontext in Textform.</summary>
    /// <returns>Technischer Textwert.</returns>
    public string? Text { get; }

    /// <summary>Bytebestand.</summary>
    /// <returns>Technischer Bytebestand.</returns>
    public byte[]? Bytes { get; }

    /// <summary>PDF-Syntax-strukturell wird verwaltet.</summary>
    /// <param name="type">Genauer Typwert.</param>
    /// <param name="position">Byte-Position.</param>
    /// <returns>Berechnetes Ergebnis.</returns>
    public static PdfToken Structural(PdfTokenType type, int position) => new(type, position, 0, 0, null, null);

    /// <summary>PDF-Syntax-freundlich Ganzzahl wird verwaltet.</summary>
    /// <param name="value">Einzuordnender Text.</param>
    /// <param name="position">Byte-Position.</param>
    /// <returns>Berechnetes Ergebnis.</returns>
    public static PdfToken FromInteger(long value, int position) => new(PdfTokenType.Integer, position, value, value, null, null);

    /// <summary>PDF-Syntax-freundlich Echtzeit wird verwaltet.</summary>
    /// <param name="value">Einzuordnender Text.</param>
    /// <param name="position">Byte-Position.</param>
    /// <returns>Berechnetes Ergebnis.</returns>
    public static PdfToken FromReal(double value, int position) => new(PdfTokenType.Real, position, 0, value, null, null);

    /// <summary>PDF-Syntax-freundlich Name wird verwaltet.</summary>
    /// <param name="value">Einzuordnender Text.</param>
    /// <param name="position">Byte-Position.</param>
    /// <returns>Berechnetes Ergebnis.</returns>
    public static PdfToken FromName(string value, int position) => new(PdfTokenType.Name, position, 0, 0, value, null);

    /// <summary>PDF-Syntax-freundlich Schlüsselwort wird verwaltet.</summary>
    /// <param name="value">Einzuordnender Text.</param>
    /// <param name="position">Byte-Position.</param>
    /// <returns>Berechnetes Ergebnis.</returns>
    public static PdfToken FromKeyword(string value, int position) => new(PdfTokenType.Keyword, position, 0, 0, value, null);

    /// <summary>PDF-Syntax-freundlich literal Zeichenfolge wird verwaltet.</summary>
    /// <param name="value">Einzuordnender Text.</param>
    /// <param name="position">Byte-Position.</param>
    /// <returns>Berechnetes Ergebnis.</returns>
    public static PdfToken FromLiteralString(byte[] value, int position) => new(PdfTokenType.LiteralString, position, 0, 0, null, value);

    /// <summary>PDF-Syntax-freundlich hexadezimal Zeichenfolge wird verwaltet.</summary>
    /// <param name="value">Einzuordnender Text.</param>
    /// <param name="position">Byte-Position.</param>
    /// <returns>Berechnetes Ergebnis.</returns>
    public static PdfToken FromHexString(byte[] value, int position) => new(PdfTokenType.HexString, position, 0, 0, null, value);
    /// <summary>Erstellt eine Textdarstellung der PDF-Syntax-Token.</summary>
    /// <returns>Technischer Textwert.</returns>
    public override string ToString() => $"{Type} @ {Position}";
}
