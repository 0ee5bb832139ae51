using System.IO.Compression;
using System.Xml;
using AlnoTo.Layout.Office.DrawingMl;

namespace AlnoTo.Layout.Office.Docx;

public static partial class DocxReader
{
    /// <summary>
    /// The members the reading steps use beside the positional ones, and the constructor Read calls.
    /// </summary>
    private sealed partial record ReadContext
    {
        public ReadContext(FlowDocument document, DocxReadReport report, ZipArchive archive, IReadOnlyDictionary<string, string> targets,
            IReadOnlyDictionary<string, bool> orderedListByNumberingId, IReadOnlyDictionary<string, string> footnoteTextById,
            IReadOnlyDictionary<string, string> endnoteTextById, Dictionary<string, int> counters, IReadOnlySet<string> knownFonts,
            ReadOnlyMemory<byte>? mathFont, DocxTrackChangesMode trackChangesMode, DocxSectionLayout layout,
            DrawingMlTheme theme, StyleContext numberingContext)
            : this(document, report, archive, new Dictionary<string, string>(targets, StringComparer.Ordinal),
                new Dictionary<string, bool>(orderedListByNumberingId, StringComparer.Ordinal), new Dictionary<string, string>(StringComparer.Ordinal),
                new Dictionary<string, string>(StringComparer.Ordinal), new Dictionary<string, int>(StringComparer.Ordinal), knownFonts, mathFont,
                trackChangesMode, new SectionSetup(layout.PageSize, 0, null, null, layout.MarginLeftPoints, layout.MarginTopPoints, layout.MarginRightPoints, layout.MarginBottomPoints),
                theme, new FloatingState())
        {
            FootnoteTexts = footnoteTextById;
            EndnoteTexts = endnoteTextById;
            Counters = counters;
            Layout = layout;
            NumberingContext = numberingContext;
        }

        public IReadOnlyDictionary<string, string> Media => Relationships;
        public IReadOnlyDictionary<string, bool> OrderedListByNumberingId => ListBullets;
        public IReadOnlyDictionary<string, string> FootnoteTexts { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public IReadOnlyDictionary<string, string> EndnoteTexts { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, int> Counters { get; } = new(StringComparer.Ordinal);
        public IReadOnlySet<string> KnownFonts => RefFields;
        public DocxReadReport Findings => Report;
        public DocxSectionLayout? Layout { get; }
        public StyleContext NumberingContext { get; } = StyleContext.Create(Archive);
        public StyleContext Styles => NumberingContext;
        public bool HasContent { get; set; }
        public int FootnoteCount { get; set; }
        public int EndnoteCount { get; set; }
        public List<(int Number, string Text)> Endnotes { get; } = new();
    }

    /// <summary>The body's section: page size, columns, header and footer text, margins and mirrored margins.</summary>
    private sealed record DocxSectionLayout(
        PageSize? PageSize,
        int Columns,
        string? HeaderText,
        string? FooterText,
        double MarginTopPoints,
        double MarginRightPoints,
        double MarginBottomPoints,
        double MarginLeftPoints,
        double ColumnSpacingPoints,
        bool HasMirrorMargins)
    {
        /// <summary>Without a page size, A4 applies.</summary>
        public double PageWidthPoints => PageSize?.WidthPoints ?? AlnoTo.Layout.PageSize.A4.WidthPoints;
        public double PageHeightPoints => PageSize?.HeightPoints ?? AlnoTo.Layout.PageSize.A4.HeightPoints;
    }

    /// <summary>A table cell's place in the grid: its column, span and vertical merge.</summary>
    private sealed record GridCell(XmlElement Element, int Column, int Span, bool HasVerticalMerge, bool IsContinuation);

    /// <summary>A text box's runs, its style and its paragraphs.</summary>
    private sealed record TextboxContent(IReadOnlyList<StyledRun> Runs, TextStyle Style, IReadOnlyList<DrawingMlTextParagraph> Paragraphs);

    /// <summary>An anchor position on one axis: what it is measured from, its offset, alignment and percentage.</summary>
    private readonly record struct AnchorPosition(string RelativeFrom, double Offset, string? Align, double? Percent)
    {
        public string GetRelativeFrom() => RelativeFrom;
        public double GetOffset() => Offset;
        public double? GetPercent() => Percent;
    }

    private struct SectionElement
    {
        public XmlElement? Element;
    }

    private struct ParentElement
    {
        public XmlElement? Element;
    }

    private sealed class FloatingState
    {
    }

    /// <summary>A complex field being read across runs: its instruction so far and whether its result has begun.</summary>
    private sealed class FieldState
    {
        public System.Text.StringBuilder Instruction { get; } = new();
        public bool InResult { get; set; }
    }
}
