namespace Wellavik.PDFTools.Accessibility;

/// <summary>Role of a semantic content block for the tagged-PDF structure tree.</summary>
public enum TaggedBlockRole
{
    /// <summary>
    /// Paragraph is value zero, so an unset role reads as Paragraph.
    /// </summary>
    Paragraph,
    Heading,
    Figure,
}
