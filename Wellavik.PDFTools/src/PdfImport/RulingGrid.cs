using System.Collections.Generic;

namespace Wellavik.PDFTools.PdfImport;

/// <summary>A rectangular ruling grid (axis-aligned lines) with the cell fills found inside it.</summary>
internal sealed record RulingGrid(
    IReadOnlyList<double> ColumnX,
    IReadOnlyList<double> RowY,
    IReadOnlyList<CellFill> Fills);
