namespace Wellavik.PDFTools.Forms;

/// <summary>Das Ergebnis des Ausfuellens eines AcroForm-Formulars: die PDF-Bytes (null, wenn nichts entstand), der Status und welche Felder gefuellt wurden und welche nicht.</summary>
public sealed record PdfFillResult(byte[]? Bytes, FillStatus Status, IReadOnlyList<string> Filled, IReadOnlyList<string> Missed);

/// <summary>Das Ergebnis des Ausfuellens eines XFA-Formulars.</summary>
public sealed record XfaFillResult(byte[]? Pdf, XfaFillStatus Status, XfaClassification Classification, IReadOnlyList<string> Filled)
{
    /// <summary>Hinweise beim Fuellen.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>Ob die Nutzungsrechte (UR3) entfernt wurden.</summary>
    public bool UsageRightsRemoved { get; init; }
}
