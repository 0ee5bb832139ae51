using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Inhaltsrahmen einer Tabellenzelle.
/// </summary>
/// <param name="Paragraphs">Absätze, die übereinander in der Zelle stehen.</param>
public sealed record PptxTableCell(IReadOnlyList<PptxParagraph> Paragraphs);
