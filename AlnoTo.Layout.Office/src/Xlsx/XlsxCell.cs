using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>A cell in an Excel spreadsheet.</summary>
/// <param name="Row">1-based row index.</param>
/// <param name="Column">1-based column index (A=1, B=2, ...).</param>
/// <param name="Value">The formatted string value to display.</param>
/// <param name="Type">The Excel cell data type.</param>
public sealed record XlsxCell(int Row, int Column, string Value, XlsxCellType Type)
{
    /// <summary>Background fill color as <c>[R, G, B]</c> with values in [0, 1], or <c>null</c> for the workbook default.</summary>
    public IReadOnlyList<double>? Background { get; init; }

    /// <summary>Whether the font is bold.</summary>
    public bool Bold { get; init; }

    /// <summary>Font text color as <c>[R, G, B]</c> with values in [0, 1], or <c>null</c> for the workbook default.</summary>
    public IReadOnlyList<double>? TextColor { get; init; }

    /// <summary>
    /// Excel formula string without the leading <c>=</c> (e.g. <c>"12+37*2.3"</c>).
    /// </summary>
    public string? Formula { get; init; }

    /// <summary>
    /// Excel number format code (e.g. <c>"0.00"</c>, <c>"#,##0"</c>, <c>"0.00%"</c>).
    /// </summary>
    public string? NumberFormat { get; init; }

    /// <summary>Border on the left edge, or <c>null</c> for no left border.</summary>
    public XlsxCellBorder? BorderLeft { get; init; }

    /// <summary>Border on the right edge, or <c>null</c> for no right border.</summary>
    public XlsxCellBorder? BorderRight { get; init; }

    /// <summary>Border on the top edge, or <c>null</c> for no top border.</summary>
    public XlsxCellBorder? BorderTop { get; init; }

    /// <summary>Border on the bottom edge, or <c>null</c> for no bottom border.</summary>
    public XlsxCellBorder? BorderBottom { get; init; }

    /// <summary>Horizontal text alignment, or <c>null</c> to use the Excel default.</summary>
    public XlsxHorizontalAlign? HorizontalAlign { get; init; }

    /// <summary>Vertical text alignment, or <c>null</c> to use the Excel default.</summary>
    public XlsxVerticalAlign? VerticalAlign { get; init; }
}
