namespace Wellavik.PDFTools.Editing;

/// <summary>Edit intents for <c>SetFormFieldFlags</c>. Only Required and ReadOnly are exposed.
/// Use the read-side <c>PdfFieldFlags</c> API for full inspection.</summary>
public enum FormFieldEditFlag
{
    /// <summary>
    /// These are plain ordinals, not /Ff bits; write them through the PdfFieldFlags values.
    /// </summary>
    Required,
    ReadOnly,
}
