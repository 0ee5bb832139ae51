namespace AlnoTo.Pdf.Syntax;

/// <summary>Ausnahme zur Pdf-Syntax-Analyse.</summary>
public sealed class PdfSyntaxException : Exception
{
    /// <summary>Position.</summary>
    /// <returns>Technischer Numerikwert.</returns>
    public int Position { get; }
}
