namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Namen der Inhaltsstrom-Operatoren, die der Builder beim Namen nennt.
/// </summary>
internal static class Operators
{
    public const string BeginText = "BT";
    public const string SetTextMatrix = "Tm";
    public const string SetTextRenderingMode = "Tr";
    public const string ShowText = "Tj";
    public const string ShowGlyphsAnchored = "TJ";
    public const string EndText = "ET";
}
