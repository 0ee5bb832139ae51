namespace AlnoTo.Layout.Office.Pptx;

// The format tag and part key under which a presentation's original parts travel through a
// LayoutDocument (OriginalPartsFormat / OriginalParts); the tag is the one PptxToKdoc.2.cs and
// KdocToPptx.2.cs write in place, the key the part PptxToKdoc.2.cs carries.
internal static class PresentationFormats
{
    public const string Pptx = "pptx";
}

internal static class PptxPresentationPipeline
{
    public const string PreservationFormat = PresentationFormats.Pptx;
}

internal static class KdocContainer
{
    public const string OriginalPartsFormatPptx = PresentationFormats.Pptx;
}

internal static class PptxOriginalParts
{
    public const string BytesKey = "docProps/custom.xml";
}
