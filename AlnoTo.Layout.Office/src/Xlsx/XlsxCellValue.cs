/*
 * Declares the fixed value sets for spreadsheet cells: content kinds, horizontal and vertical
 * alignment, border weights, conditional-format rules and operators, chart kinds and validation
 * kinds.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using AlnoTo.Grafik;
using AlnoTo.Layout.Formel;
using AlnoTo.Layout.Kdoc;
using Sys = System;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Empty is the zero value, so default(XlsxCellType) is an empty cell.
/// </summary>
public enum XlsxCellType
{
    Empty,
    Number,
    Text,
    Date,
    Bool
}

public enum XlsxHorizontalAlign
{
    Left,
    Center,
    Right
}

public enum XlsxVerticalAlign
{
    Top,
    Center,
    Bottom
}

public enum XlsxBorderStyle
{
    /// <summary>
    /// Thin is the zero value, so default(XlsxBorderStyle) is a thin border; the enum has no member
    /// for no border.
    /// </summary>
    Thin,
    Medium,
    Thick
}

public enum XlsxFormatRuleType
{
    /// <summary>
    /// Expression is the zero value, so default(XlsxFormatRuleType) is Expression.
    /// </summary>
    Expression,
    Top10,
    AboveAverage,
    DuplicateValues,
    UniqueValues
}

public enum XlsxConditionalOperator
{
    GreaterThan,
    LessThan,
    Equal,
    NotEqual,
    GreaterThanOrEqual,
    LessThanOrEqual,
    Between
}

public enum XlsxChartType
{
    Bar,
    Line,
    Pie,
    Area,
    Scatter,
    Doughnut
}

public enum XlsxValidationType
{
    List,
    Whole,
    Decimal,
    Date,
    TextLength
}

