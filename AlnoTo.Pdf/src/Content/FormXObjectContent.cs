namespace AlnoTo.Pdf.Content
{
    /// <summary>A Form XObject, entered as content with the resources it names resolved.</summary>
    public sealed record FormXObjectContent(
        System.Collections.Generic.IReadOnlyList<ContentOperation> Operations,
        IGlyphWidthSource Widths,
        TextMatrix Matrix,
        string Path,
        double[] BBox = null);
}
