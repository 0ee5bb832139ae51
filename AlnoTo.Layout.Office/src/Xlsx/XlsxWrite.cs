/*
 * Describes an Excel workbook in memory as plain records and lists; nothing is written or
 * serialized here. A workbook holds an ordered list of sheets and a list of defined names, and
 * AddSheet creates, appends and returns a sheet for the caller to fill. Each sheet collects cells,
 * merges, validations, conditional formatting rules, images, pivot tables and charts through Set
 * and Add helpers that only append records. No coordinate, range or duplicate checks happen
 * anywhere, so setting the same cell twice leaves two entries in Cells in call order.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Xml;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>OOXML-Zelltypen.</summary>
public enum XlsxCellType
{
    Text,
    Number,
    Currency,
    Percent
}

/// <summary>Datenvalidations-Typen (erweitert).</summary>
public enum XlsxValidationType
{
    List,
    Decimal,
    Date,
    TextLength,
    Whole
}

/// <summary>Operator für Datenvalidationen bzw. bedingte Formatierungen.</summary>
public enum XlsxConditionalOperator
{
    /// <summary>
    /// Between is the default operator of XlsxDataValidation, so plain dropdowns carry it as well.
    /// </summary>
    Between,
    NotBetween,
    Equal,
    NotEqual,
    GreaterThan,
    LessThan,
    GreaterThanOrEqual,
    LessThanOrEqual
}

/// <summary>Eine einzelne Zelle eines Sheets.</summary>
public sealed record XlsxWriteCell(int Row, int Column, string? Value, XlsxCellType Type, bool Bold = false);

/// <summary>Verbundener Bereich.</summary>
public sealed record XlsxMergedRange(int Row1, int Column1, int Row2, int Column2);

/// <summary>Datenvalidation (Dropdown bzw. erweitert).</summary>
public sealed record XlsxDataValidation(string SqRef, IReadOnlyList<string> Options,
    XlsxValidationType ValidationType = XlsxValidationType.List,
    XlsxConditionalOperator Operator = XlsxConditionalOperator.Between,
    string? Formula1 = null, string? Formula2 = null);

/// <summary>Bedingte Formatierung.</summary>
public sealed record XlsxConditionalRule(string SqRef, XlsxConditionalOperator Operator, double Value,
    double? Value2 = null);

/// <summary>Farbskala-Regelung.</summary>
public sealed record XlsxColorScaleRule(string SqRef, IReadOnlyList<double> MinColor, IReadOnlyList<double> MaxColor,
    IReadOnlyList<double>? MidColor = null);

/// <summary>cellIs-Formatregelung.</summary>
public sealed record XlsxFormatRule(string SqRef, XlsxConditionalOperator Operator, double? Value,
    IReadOnlyList<double> BackgroundColor);

/// <summary>Datenbalken-Regelung.</summary>
public sealed record XlsxDataBarRule(string SqRef, IReadOnlyList<double> Color);

/// <summary>Ikonensatz-Regelung.</summary>
public sealed record XlsxIconSetRule(string SqRef, string IconSetName);

/// <summary>Ein eingebettetes Bild eines Blatts.</summary>
public sealed record XlsxWriteImage(ReadOnlyMemory<byte> PngBytes, int AnchorRow, int AnchorColumn,
    int WidthEmu = XlsxWriteImage.DefaultEmu, int HeightEmu = XlsxWriteImage.DefaultEmu)
{
    /// <summary>
    /// OOXML measures drawings in EMU at 914,400 per inch, so the default of 609,600 gives two
    /// thirds of an inch per side.
    /// </summary>
    public const int DefaultEmu = 609600;
}

/// <summary>Pivot-Tabelle.</summary>
public sealed record XlsxWritePivotTable(string SourceSheetRange, int TargetRow, int TargetColumn,
    int[] RowFields, int[] ColumnFields, int DataField, int[] IgnoredFields);

/// <summary>Einzelne Datenreihe eines Diagramms.</summary>
public sealed record XlsxWriteSeries(string Name, IReadOnlyList<double> Values);

/// <summary>Diagramm-Typ.</summary>
public enum XlsxChartType
{
    Bar,
    Line
}

/// <summary>Ein eingebettetes Diagramm eines Blatts.</summary>
public sealed record XlsxWriteChart(XlsxChartType Type, string? SeriesName, IReadOnlyList<double> Values,
    IReadOnlyList<string?>? Categories = null) { public IReadOnlyList<XlsxWriteSeries>? Series { get; init; } }

/// <summary>Ein Tabellenblatt zum Schreiben.</summary>
public sealed class XlsxWriteSheet
{
    public XlsxWriteSheet(string name)
    {
        // Null is rejected only at construction; the Name setter takes any value afterwards.
        ArgumentNullException.ThrowIfNull(name);
        Name = name;
    }

    public string Name { get; set; }
    /// <summary>
    /// Entries are appended, never replaced, so one Row/Column pair may occur several times.
    /// </summary>
    public List<XlsxWriteCell> Cells { get; } = new List<XlsxWriteCell>();
    public List<XlsxMergedRange> MergedRanges { get; } = new List<XlsxMergedRange>();
    /// <summary>
    /// Unlike the other collections, this one starts as null and is assigned as a whole rather than
    /// filled through a helper.
    /// </summary>
    public List<double>? ColumnWidths { get; set; }
    public List<XlsxDataValidation> DataValidations { get; } = new List<XlsxDataValidation>();
    public List<XlsxConditionalRule> ConditionalRules { get; } = new List<XlsxConditionalRule>();
    /// <summary>
    /// Both frozen counts default to 0.
    /// </summary>
    public int FrozenRows { get; set; }
    public int FrozenColumns { get; set; }
    public string? AutoFilterRange { get; set; }
    /// <summary>
    /// Keyed by row index, so setting a row's height again overwrites the earlier value, unlike
    /// Cells.
    /// </summary>
    public Dictionary<int, double> RowHeights { get; } = new Dictionary<int, double>();
    public bool Protected { get; set; }

    /// <summary>sheetProtection-Attribute.</summary>
    public IReadOnlyDictionary<string, string>? Protection { get; set; }

    // Kopf- und Fusszeilen.
    public string? OddHeader { get; set; }
    public string? OddFooter { get; set; }
    public string? EvenHeader { get; set; }
    public string? EvenFooter { get; set; }
    public string? FirstHeader { get; set; }
    public string? FirstFooter { get; set; }
    public bool DifferentOddEven { get; set; }
    public bool DifferentFirst { get; set; }

    // Erweiterte bedingte Formatierungen.
    public List<XlsxColorScaleRule> ColorScaleRules { get; } = new List<XlsxColorScaleRule>();
    public List<XlsxFormatRule> FormatRules { get; } = new List<XlsxFormatRule>();
    public List<XlsxDataBarRule> DataBarRules { get; } = new List<XlsxDataBarRule>();
    public List<XlsxIconSetRule> IconSetRules { get; } = new List<XlsxIconSetRule>();

    // Bilder, Pivot-Tabellen und Diagramme.
    public List<XlsxWriteImage> Images { get; } = new List<XlsxWriteImage>();
    public List<XlsxWritePivotTable> PivotTables { get; } = new List<XlsxWritePivotTable>();
    public List<XlsxWriteChart> Charts { get; } = new List<XlsxWriteChart>();

    /// <summary>
    /// Type defaults to Text and bold to false; the value is stored as a string whatever the type,
    /// for example "0.25" with Percent.
    /// </summary>
    public void Set(int row, int column, string? value, XlsxCellType type = XlsxCellType.Text, bool bold = false)
        => Cells.Add(new XlsxWriteCell(row, column, value, type, bold));

    public void Merge(int row1, int column1, int row2, int column2)
        => MergedRanges.Add(new XlsxMergedRange(row1, column1, row2, column2));

    /// <summary>
    /// The params array itself becomes Options, so an array the caller passes explicitly stays
    /// shared with the record. Type and operator fall back to List and Between.
    /// </summary>
    public void AddDropdown(string sqRef, params string[] options)
        => DataValidations.Add(new XlsxDataValidation(sqRef, options));

    /// <summary>
    /// Value2 stays null unless the caller supplies it.
    /// </summary>
    public void AddConditionalRule(string sqRef, XlsxConditionalOperator op, double value, double? value2 = null)
        => ConditionalRules.Add(new XlsxConditionalRule(sqRef, op, value, value2));

    /// <summary>
    /// The byte[] converts implicitly to ReadOnlyMemory&lt;byte&gt;, which wraps the same array, so
    /// later changes to the array show up in the image.
    /// </summary>
    public void AddImage(byte[] pngBytes, int anchorRow, int anchorColumn,
        int widthEmu = XlsxWriteImage.DefaultEmu, int heightEmu = XlsxWriteImage.DefaultEmu)
        => Images.Add(new XlsxWriteImage(pngBytes, anchorRow, anchorColumn, widthEmu, heightEmu));

    /// <summary>
    /// Single-series form: Series stays null and only SeriesName, Values and Categories are set.
    /// </summary>
    public void AddChart(XlsxChartType type, string? seriesName, double[] values, string?[]? categories = null)
        => Charts.Add(new XlsxWriteChart(type, seriesName, values, categories));

    /// <summary>Diagramm mit mehreren Datenreihen.</summary>
    public void AddChart(XlsxChartType type, IReadOnlyList<XlsxWriteSeries> series, string?[]? categories = null)
    {
        // The first series is mirrored into SeriesName and Values, and the full list goes to
        // Series. With series A and B, SeriesName is "A" and Values holds A's values. An empty
        // list gives a null name and an empty value list.
        Charts.Add(new XlsxWriteChart(type, series.Count > 0 ? series[0].Name : null, series.Count > 0 ? series[0].Values : Array.Empty<double>(), categories)
        { Series = series });
    }

    /// <summary>
    /// The colors are lists of doubles; midColor stays null for a two-color scale.
    /// </summary>
    public void AddColorScaleRule(string sqRef, IReadOnlyList<double> minColor, IReadOnlyList<double> maxColor,
        IReadOnlyList<double>? midColor = null) => ColorScaleRules.Add(new XlsxColorScaleRule(sqRef, minColor, maxColor, midColor));

    public void AddDataBarRule(string sqRef, IReadOnlyList<double> color) => DataBarRules.Add(new XlsxDataBarRule(sqRef, color));

    public void AddIconSetRule(string sqRef, string iconSetName) => IconSetRules.Add(new XlsxIconSetRule(sqRef, iconSetName));

    /// <summary>Numerische Datenvalidation (Decimal/Date/TextLength/Whole).</summary>
    public void AddNumberValidation(string sqRef, XlsxValidationType validationType, XlsxConditionalOperator op,
        string? formula1, string? formula2 = null)
        => DataValidations.Add(new XlsxDataValidation(sqRef, Array.Empty<string>(), validationType, op, formula1, formula2));
}

/// <summary>Ein definierter Name der Arbeitsmappe.</summary>
public sealed record XlsxDefinedName(string Name, string RefersTo);

/// <summary>Ein Excel-Workbook zum Schreiben nach OOXML.</summary>
public sealed class XlsxWriteWorkbook
{
    /// <summary>
    /// Order follows the order of AddSheet calls or direct additions, and names are not checked for
    /// duplicates.
    /// </summary>
    public List<XlsxWriteSheet> Sheets { get; } = new List<XlsxWriteSheet>();
    /// <summary>Definierte Namen der Arbeitsmappe.</summary>
    public List<XlsxDefinedName> DefinedNames { get; } = new List<XlsxDefinedName>();

    public XlsxWriteSheet AddSheet(string name)
    {
        // A null name throws in the constructor before Add, so Sheets is left unchanged.
        var s = new XlsxWriteSheet(name);
        Sheets.Add(s);
        return s;
    }
}
