/*
 * Holds the in-memory model of a kdoc document as plain settable data with no behavior. A
 * KdocDocumentPart carries an ordered list of KdocSection entries, document properties, round-trip
 * data from other formats and PDF output settings. Each KdocSection carries its own page size,
 * margins, columns, running text and page numbering. Every collection is created along with its
 * owner and exposed without a setter, so callers fill the lists and dictionaries in place rather
 * than replacing them.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Kdoc;

public sealed class KdocDocumentPart
{
    /// <summary>
    /// The getter below hands out this same list instance, so additions through Sections change the
    /// document directly, and the reference itself can never be swapped or set to null.
    /// </summary>
    private readonly List<KdocSection> _sections = new();
    public List<KdocSection> Sections => _sections;
    private readonly List<KdocDocumentField> _documentFields = new();
    public List<KdocDocumentField> DocumentFields => _documentFields;
    // Document Properties
    public string? Category { get; set; }
    public string? Comments { get; set; }
    public string? Company { get; set; }
    public string? ContentStatus { get; set; }
    public DateTimeOffset? Created { get; set; }
    public string? LastModifiedBy { get; set; }
    /// <summary>
    /// A new document starts at format version 1 unless a caller overwrites it.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Creator { get; set; }
    public string? Keywords { get; set; }
    public bool IncludeXmpMetadata { get; set; }
    public List<KdocOutlineItem> Outline { get; } = new();
    public List<KdocPageLabel> PageLabels { get; } = new();
    public KdocOpenAction OpenAction { get; set; }
    public string? TaggingLanguage { get; set; }
    /// <summary>
    /// The nullable bools here and on HyphenationEnabled give three states, so null stays
    /// distinguishable from an explicit false.
    /// </summary>
    public bool? Trapped { get; set; }
    public int DefaultPageRotation { get; set; }
    public KdocBleed? DefaultBleed { get; set; }
    public KdocBleed? DefaultPasteboard { get; set; }
    public double EditorPasteboardMargin { get; set; }
    public string? HyphenationLanguage { get; set; }
    public bool? HyphenationEnabled { get; set; }
    public string? DefaultMasterPage { get; set; }
    public Dictionary<string, string> MasterData { get; } = new();
    public string? OutputIntentCondition { get; set; }
    public KdocWatermark? Watermark { get; set; }
    public KdocPrintMarks? PrintMarks { get; set; }
    public StandardFont? FormFieldFont { get; set; }
    public List<KdocEmbeddedFont> EmbeddedFonts { get; } = new();
    // Round-trip originals
    public string? OriginalPartsFormat { get; set; }
    public List<string> OriginalParts { get; } = new();
    public KdocPptxTheme? PptxTheme { get; set; }
    public List<KdocPptxSection> PptxSections { get; } = new();
    public List<KdocPptxPlaceholder> PptxLayoutPlaceholders { get; } = new();
    public List<KdocPptxLayout> PptxLayouts { get; } = new();
    public XlsxWorkbookInfo? XlsxWorkbook { get; set; }
    public IdmlResourcesInfo? IdmlResources { get; set; }
    public string? EmbeddedFormFieldFont { get; set; }
    public List<KdocLayer> Layers { get; } = new();
    public List<KdocFlowRegion> FlowRegions { get; } = new();
    public List<string> Pages { get; } = new();
    // PDF-specific
    public string? XmpMetadata { get; set; }
    public string? PdfAPart { get; set; }
    public string? PdfAConformance { get; set; }
    public string? PdfUaPart { get; set; }
    /// <summary>
    /// New documents default to a range of 300 to 450. The two values are stored independently, so
    /// keeping the minimum at or below the maximum is up to the code that sets them.
    /// </summary>
    public double MinimumImageDpi { get; set; } = 300;
    public double MaximumImageDpi { get; set; } = 450;
    /// <summary>
    /// Stream compression is on by default and must be switched off explicitly.
    /// </summary>
    public bool CompressStreams { get; set; } = true;
    public bool FormFieldsNeedAppearances { get; set; }
    public List<string> FieldCalculationOrder { get; } = new();
    public bool GenerateOutline { get; set; }
    public DateTimeOffset? Modified { get; set; }
    public TabStopSettings? DefaultTabStops { get; set; }
    public KdocOutputIntent? OutputIntentFull { get; set; }
    public List<KdocDieLine> DieLines { get; } = new();
    /// <summary>
    /// The ordinal comparer makes variable names case-sensitive and culture-independent, so "Date"
    /// and "date" are kept as two separate entries.
    /// </summary>
    public Dictionary<string, string> TextVariables { get; } = new(StringComparer.Ordinal);
    public List<KdocTextCondition> TextConditions { get; } = new();
    public KdocLineNumbering? LineNumbering { get; set; }
}

public sealed class KdocSection
{
    public string Name { get; set; } = string.Empty;
    public int PageCount { get; set; }
    public int ContainerCount { get; set; }
    /// <summary>
    /// The default height exceeds the width, so a new section is portrait. With the default margin
    /// of 56 on each side, the space inside the margins is 595.276 − 112 = 483.276 wide and 841.890
    /// − 112 = 729.890 tall.
    /// </summary>
    public double PageWidth { get; set; } = 595.276;
    public double PageHeight { get; set; } = 841.890;
    public double MarginTop { get; set; } = 56.0;
    public double MarginRight { get; set; } = 56.0;
    public double MarginBottom { get; set; } = 56.0;
    public double MarginLeft { get; set; } = 56.0;
    /// <summary>
    /// A new section has one column with a gutter of 12. The gutter only describes a gap between
    /// columns once the count is two or more.
    /// </summary>
    public int ColumnCount { get; set; } = 1;
    public double ColumnGutter { get; set; } = 12.0;
    public KdocRunningText? RunningText { get; set; }
    public KdocRunningText? FirstPageRunningText { get; set; }
    public KdocRunningText? EvenPageRunningText { get; set; }
    /// <summary>
    /// Restarting is off by default. StartPageNumber defaults to 1, so a section that restarts
    /// without setting it begins again at page 1.
    /// </summary>
    public bool RestartPageNumbering { get; set; }
    public int StartPageNumber { get; set; } = 1;
}
